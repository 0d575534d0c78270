/*
 * Two-value tag naming where a port open comes from.
 */
using System.IO.Ports;

namespace LanmeLia.Services
{
    public enum PortOpenSource { Dashboard, ComTool }
}
