/*
 * Holds two static helpers. GPRSHelper returns results without contacting any server:
 * SendServerCommands reports true, and CheckServerStatus returns a fixed reply string per server
 * index. Logger appends timestamped, level-tagged lines to a dated text file under a Logs folder
 * in the application base directory. Logger swallows file-system errors, so neither the directory
 * creation nor a failed write throws to the caller.
 */
using System;
using System.Text;
using System.Windows;

namespace LanmeLia.Helpers
{
    public static class GPRSHelper
    {
        /// <summary>
        /// Returns false only if building the timestamped text throws.
        /// </summary>
        public static bool SendServerCommands(string commands)
        {
            try
            {
                var logBuilder = new StringBuilder();
                logBuilder.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Sending GPRS commands:\n{commands}");
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// serverIndex is zero-based; the +1 only affects the text. Indexes 0 and 1 give fixed
        /// reply strings, 2 gives "Not configured", and any other value gives "Invalid server
        /// index". Null is returned only on an exception.
        /// </summary>
        public static string? CheckServerStatus(int serverIndex)
        {
            try
            {
                var logBuilder = new StringBuilder();
                logBuilder.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Checking Server {serverIndex + 1} status");
                
                return serverIndex switch
                {
                    0 => "BSERVER,0,0,203.0.113.10,6023,0#",
                    1 => "BSERVER,1,1,server2.example,9760,0#",
                    2 => "Not configured",
                    _ => "Invalid server index"
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static class Logger
    {
        private static readonly string LogDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        /// <summary>
        /// The date in the file name is fixed when Logger is first used, so a process still running
        /// past midnight keeps writing to the earlier day's file.
        /// </summary>
        private static readonly string LogFilePath = System.IO.Path.Combine(LogDirectory, $"AppLog_{DateTime.Now:yyyyMMdd}.txt");

        /// <summary>
        /// If the directory cannot be created, later writes fail and are dropped by WriteLog's
        /// catch.
        /// </summary>
        static Logger()
        {
            try
            {
                // Create Logs directory if it doesn't exist
                if (!System.IO.Directory.Exists(LogDirectory))
                {
                    System.IO.Directory.CreateDirectory(LogDirectory);
                }
            }
            catch (Exception)
            {
                // Silently handle logger initialization errors
            }
        }

        /// <summary>
        /// Each call opens the file, appends one line and closes it again; timestamps include
        /// milliseconds.
        /// </summary>
        public static void WriteLog(string message, LogLevel level = LogLevel.Info)
        {
            try
            {
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                var logEntry = $"[{timestamp}] [{level}] {message}";
                
                System.IO.File.AppendAllText(LogFilePath, logEntry + Environment.NewLine);
            }
            catch (Exception)
            {
                // Silently fail if logging fails to avoid crashing the app
            }
        }

        /// <summary>
        /// For example, WriteError("Load failed", new IOException("x")) writes "Load failed -
        /// Exception: IOException: x". When a stack trace is present, it follows as a second Error
        /// entry.
        /// </summary>
        public static void WriteError(string message, Exception? ex = null)
        {
            var fullMessage = ex != null ? $"{message} - Exception: {ex.GetType().Name}: {ex.Message}" : message;
            WriteLog(fullMessage, LogLevel.Error);
            
            if (ex != null && !string.IsNullOrEmpty(ex.StackTrace))
            {
                WriteLog($"Stack trace: {ex.StackTrace}", LogLevel.Error);
            }
        }

        public static void WriteWarning(string message)
        {
            WriteLog(message, LogLevel.Warning);
        }

        public static void WriteDebug(string message)
        {
        }

        public static void WriteInfo(string message)
        {
            WriteLog(message, LogLevel.Info);
        }

        /// <summary>
        /// portCount comes from the caller, but the port names are read again here, so the logged
        /// list can differ from the count. Each port gets its own Warning entry.
        /// </summary>
        public static void LogWmiFallback(Exception ex, int portCount)
        {
            WriteError("WMI query failed - falling back to basic port detection", ex);
            WriteWarning($"WMI fallback activated. Found {portCount} ports via SerialPort.GetPortNames()");
            
            var portNames = System.IO.Ports.SerialPort.GetPortNames();
            foreach (var portName in portNames)
            {
                WriteLog($"Added port {portName} with fallback description", LogLevel.Warning);
            }
        }
    }
}
