/*
 * Contract shared by the VPN connections: ConnectAsync and DisconnectAsync report each status
 * through the progress callback, output lines arrive through LogMessage, and Status holds the
 * latest state. The extension maps a status to the SDK's enum by name, so Disconnecting becomes
 * ConnectionStatus.Disconnecting; Failed and Cancelled have no source here.
 */
using VpnCommonFramework.Logging;
using ConnectionStatus = VpnSDK.Public.Enums.ConnectionStatus;

namespace VpnCommonFramework.Vpn
{
    public interface IVpnConnection : IDisposable
    {
        event EventHandler<LogMessageEventArgs> LogMessage;
        event EventHandler<ConnectionStatusEventArgs> Error;
        VpnConnectionStatus Status { get; }
        Task ConnectAsync(IProgress<VpnConnectionStatus> progress, CancellationToken cancellationToken);
        Task DisconnectAsync(IProgress<VpnConnectionStatus> progress);
    }

    public enum VpnConnectionStatus { Connecting, Connected, Disconnecting, Disconnected }

    public static class VpnConnectionStatusExtensions
    {
        public static ConnectionStatus MapToVpnSDK_ConnectionStatus(this VpnConnectionStatus status) => Enum.Parse<ConnectionStatus>(status.ToString());
    }

    public class ConnectionStatusEventArgs(Exception exception) : EventArgs
    {
        public Exception Exception { get; } = exception;
    }

    public class VpnUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
