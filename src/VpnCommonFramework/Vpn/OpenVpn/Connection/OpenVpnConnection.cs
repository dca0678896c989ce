/*
 * Writes an OpenVPN credentials file and client configuration under the app's base directory, then
 * starts the OpenVPN program with that configuration. ConnectAsync reads the program's output
 * until a line shows either success or an authentication failure, reports Connecting and then
 * Connected, and hands off to WatchAsync. WatchAsync keeps reading output and calls OnError if the
 * program ends while still Connected. DisconnectAsync sets Disconnecting before stopping, so a
 * deliberate stop is not treated as an error. Dispose deletes the credentials file that
 * ConnectAsync wrote.
 */
using VpnCommonFramework.Vpn.OpenVpn.Configuration;
using VpnSDK.Public.Exceptions;

namespace VpnCommonFramework.Vpn.OpenVpn.Connection
{
    // Relative directories lie under the app's base directory
    public class OpenVpnConnection(OpenVpnConfiguration configuration) : ProcessVpnConnection
    {
        private string _credentialsFile;

        public override async Task ConnectAsync(IProgress<VpnConnectionStatus> progress, CancellationToken cancellationToken)
        {
            var server = configuration.Server;
            var directory = Path.Combine(AppContext.BaseDirectory, configuration.ConfigurationDirectory);
            var configFile = Path.Combine(directory, configuration.ConfigurationFileName);
            // The path is kept in a field so Dispose can delete it later, and it sits next to the
            // config: "client.ovpn" gives "client.ovpn.auth".
            _credentialsFile = configFile + ".auth";
            Directory.CreateDirectory(directory);
            // The username goes on the first line and the password on the second, the order in
            // which auth-user-pass reads the file.
            File.WriteAllLines(_credentialsFile, [configuration.Credentials.Username, configuration.Credentials.Password]);
            File.WriteAllLines(configFile, [
                "client",
                "dev tun",
                $"remote {server.Hostname}",
                $"auth-user-pass {Quote(_credentialsFile)}",
                $"ca {Quote(Path.Combine(directory, configuration.CertificateFileName))}",
                $"comp-lzo {configuration.CompLzo.ToString().ToLower()}",
                configuration.ScrambleMode is { } mode ? $"scramble {mode.ToString().ToLower()} {server.PresharedKey}" : ""
            ]);

            Report(VpnConnectionStatus.Connecting, progress);
            Start(Path.Combine(AppContext.BaseDirectory, configuration.OpenVpnDirectory, configuration.OpenVpnFileName), "--config", configFile);
            // A null line means the output ended before either marker appeared, which is why the
            // message below reports the exit code instead.
            var line = await ReadLinesAsync(l => l.Contains("Initialization Sequence Completed") || l.Contains("AUTH_FAILED"), cancellationToken);
            if (line == null || line.Contains("AUTH_FAILED"))
            {
                // Stops the program before throwing, so a refused or failed start does not leave
                // it running.
                Stop();
                throw new VpnSDKConnectionException($"OpenVPN did not connect: {line ?? "it ended with exit code " + Program.ExitCode}");
            }

            Report(VpnConnectionStatus.Connected, progress);
            // WatchAsync is not awaited, so ConnectAsync returns as soon as the connection is up.
            _ = WatchAsync();
        }

        // OpenVPN splits its parameters at blanks and reads a backslash as an escape
        private static string Quote(string path) => $"\"{path.Replace(@"\", @"\\").Replace("\"", "\\\"")}\"";

        // Once connected, the program ending by itself is an error
        private async Task WatchAsync()
        {
            await ReadLinesAsync(_ => false);
            // DisconnectAsync has already reported Disconnecting by the time the program ends, so
            // only an unexpected exit reaches this branch.
            if (Status == VpnConnectionStatus.Connected)
            {
                Report(VpnConnectionStatus.Disconnected, null);
                OnError(null);
            }
        }

        public override async Task DisconnectAsync(IProgress<VpnConnectionStatus> progress)
        {
            Report(VpnConnectionStatus.Disconnecting, progress);
            Stop();
            await Program.WaitForExitAsync();
            Report(VpnConnectionStatus.Disconnected, progress);
        }

        public override void Dispose()
        {
            base.Dispose();
            // Null means ConnectAsync never ran, so there is no file to delete.
            if (_credentialsFile != null)
            {
                File.Delete(_credentialsFile);
            }
        }
    }
}
