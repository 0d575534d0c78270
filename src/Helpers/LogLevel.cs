/*
 * Four severities, ordered from Debug (0) to Error (3).
 */
namespace LanmeLia.Helpers
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
