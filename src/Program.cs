/*
 * Declares an empty internal class with no members or entry point.
 */
namespace LanmeLia
{
    internal class Program
    {
    }
}
