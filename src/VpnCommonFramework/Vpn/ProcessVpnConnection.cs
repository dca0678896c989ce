/*
 * Base for connections driven by an outside program. A subclass calls Start to launch the program
 * with standard output redirected, then ReadLinesAsync to pass every line to LogMessage until a
 * line matches or the output ends; Report updates Status and the caller's progress together. One
 * program is held at a time: Start disposes the previous one.
 */
using System.Diagnostics;
using VpnCommonFramework.Logging;

namespace VpnCommonFramework.Vpn
{
    // A VPN connection made by an outside program (openvpn, rasdial): each line it prints is a log message
    public abstract class ProcessVpnConnection : IVpnConnection
    {
        protected Process Program { get; private set; }

        public event EventHandler<LogMessageEventArgs> LogMessage;
        public event EventHandler<ConnectionStatusEventArgs> Error;
        public VpnConnectionStatus Status { get; private set; } = VpnConnectionStatus.Disconnected;

        public abstract Task ConnectAsync(IProgress<VpnConnectionStatus> progress, CancellationToken cancellationToken);

        public abstract Task DisconnectAsync(IProgress<VpnConnectionStatus> progress);

        protected void Report(VpnConnectionStatus status, IProgress<VpnConnectionStatus> progress)
        {
            // Status is set before progress is told, so a progress handler reading Status sees the
            // new value.
            Status = status;
            progress?.Report(status);
        }

        protected void OnError(Exception exception) => Error?.Invoke(this, new ConnectionStatusEventArgs(exception));

        protected void Start(string fileName, params string[] arguments)
        {
            Program?.Dispose();
            Program = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true });
        }

        // Reads the program's lines until one matches (returned) or the program ends (null).
        // Cancelling ends the program and throws OperationCanceledException.
        protected async Task<string> ReadLinesAsync(Func<string, bool> until, CancellationToken cancellationToken = default)
        {
            // Cancelling runs Stop, which kills the program's whole process tree; its output then
            // ends and the loop falls through to the exit wait and the throw.
            using (cancellationToken.Register(Stop))
            {
                while (await Program.StandardOutput.ReadLineAsync() is { } line)
                {
                    LogMessage?.Invoke(this, new LogMessageEventArgs(line));
                    if (until(line))
                    {
                        // A match returns at once without waiting for exit, leaving the program
                        // running.
                        return line;
                    }
                }
            }

            await Program.WaitForExitAsync();
            cancellationToken.ThrowIfCancellationRequested();
            return null;
        }

        protected void Stop()
        {
            try
            {
                Program?.Kill(true);
            }
            catch (InvalidOperationException)
            {
                // disposed already
            }
        }

        public virtual void Dispose()
        {
            Stop();
            Program?.Dispose();
        }
    }
}
