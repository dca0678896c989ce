/*
 * Checks at construction that the installer exists, but not the .inf file. Install runs it as
 * "install <inf> <hardware id>" and Uninstall as "remove <hardware id>"; both block until the
 * program exits and return true only for exit code 0.
 */
using System.Diagnostics;

namespace VpnCommonFramework.Vpn.OpenVpn.Drivers
{
    // Installs and removes OpenVPN's TAP network driver with the tapinstall program
    public class TapManager
    {
        private readonly string _installer;
        private readonly string _infFile;
        private readonly string _hardwareId;

        public TapManager(string directory, string installerFileName, string infFileName, string hardwareId)
        {
            _installer = Path.Combine(directory, installerFileName);
            if (!File.Exists(_installer))
            {
                throw new FileNotFoundException("The TAP driver installer is missing", _installer);
            }

            _infFile = Path.Combine(directory, infFileName);
            _hardwareId = hardwareId;
        }

        public bool Install() => Run("install", _infFile, _hardwareId);

        public bool Uninstall() => Run("remove", _hardwareId);

        private bool Run(params string[] arguments)
        {
            // Process.Start passes each array entry as its own argument, quoting as needed, so
            // paths with spaces stay one argument.
            using var process = Process.Start(_installer, arguments);
            process.WaitForExit();
            return process.ExitCode == 0;
        }
    }
}
