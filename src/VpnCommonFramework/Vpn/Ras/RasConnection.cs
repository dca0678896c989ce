/*
 * Runs rasdial as the connection's program. ConnectAsync first rewrites the phonebook file beside
 * the application with one entry for the configured server, then dials it with the credentials,
 * and DisconnectAsync hangs the named entry up. Both go through RasdialAsync, which reads every
 * output line and turns a non-zero exit code into the last line printed.
 */
using VpnCommonFramework.Vpn.Ras.Configuration;
using VpnSDK.Public.Exceptions;

namespace VpnCommonFramework.Vpn.Ras
{
    [Flags]
    public enum RasConnectionFlags { RequireMSChap2 = 1, RequireEap = 2, UsePreshareKey = 4 }

    public class RasConnectionFactory
    {
        public IVpnConnection Create(RasConfiguration configuration) => new RasConnection(configuration);
    }

    // Dials the connection's entry of the SDK's own phonebook with Windows' rasdial
    public class RasConnection(RasConfiguration configuration) : ProcessVpnConnection
    {
        /// <summary>
        /// One file shared by every connection of the process; each connect overwrites it.
        /// </summary>
        private static readonly string Phonebook = Path.Combine(AppContext.BaseDirectory, "VpnSDK.pbk");

        public override async Task ConnectAsync(IProgress<VpnConnectionStatus> progress, CancellationToken cancellationToken)
        {
            var server = configuration.Server;
            // Flags are written by name: RequireMSChap2 | UsePreshareKey gives
            // Flags=RequireMSChap2, UsePreshareKey; without UsePreshareKey the last line is empty.
            File.WriteAllLines(Phonebook, [
                $"[{configuration.ConnectionName}]",
                $"PhoneNumber={server.Hostname}",
                $"VpnStrategy={server.ConnectionType}",
                $"Flags={configuration.Flags}",
                configuration.Flags.HasFlag(RasConnectionFlags.UsePreshareKey) ? $"PresharedKey={server.PresharedKey}" : ""
            ]);

            Report(VpnConnectionStatus.Connecting, progress);
            // Runs rasdial <name> <user> <password> /PHONEBOOK:<path>.
            var error = await RasdialAsync(cancellationToken, configuration.Credentials.Username, configuration.Credentials.Password, "/PHONEBOOK:" + Phonebook);
            if (error != null)
            {
                throw new VpnSDKConnectionException(error);
            }

            Report(VpnConnectionStatus.Connected, progress);
        }

        public override async Task DisconnectAsync(IProgress<VpnConnectionStatus> progress)
        {
            await RasdialAsync(CancellationToken.None, "/DISCONNECT");
            Report(VpnConnectionStatus.Disconnected, progress);
        }

        // Null when rasdial succeeds, else the last line it printed
        private async Task<string> RasdialAsync(CancellationToken cancellationToken, params string[] arguments)
        {
            string lastLine = null;
            // The connection name always comes first, before the call's own arguments.
            Start("rasdial", [configuration.ConnectionName, .. arguments]);
            await ReadLinesAsync(line =>
            {
                lastLine = line;
                return false;
            }, cancellationToken);
            return Program.ExitCode == 0 ? null : lastLine;
        }
    }
}
