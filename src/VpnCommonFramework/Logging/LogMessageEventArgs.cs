/*
 * Carries one output line of a VPN program, which can be logged at Info level.
 */
using NLog;

namespace VpnCommonFramework.Logging
{
    public class LogMessageEventArgs(string message) : EventArgs
    {
        public string Message { get; } = message;

        public void WriteLogsToNlogger(Logger logger) => logger.Info(Message);
    }
}
