/*
 * Collects the settings for an OpenVPN connection through a fluent builder: every setter assigns
 * one property on a single shared OpenVpnConfiguration and returns the same builder, so calls
 * chain in any order. GetResult hands back that same object, not a copy, so setters called
 * afterwards still change a configuration already handed out. Strings, Server, Credentials and
 * ScrambleMode stay null until set.
 */
using VpnCommonFramework.Vpn.OpenVpn.src.Configuration;

namespace VpnCommonFramework.Vpn.OpenVpn.Configuration
{
    /// <summary>
    /// Distinct from VpnSDK.Public.OpenVpnConfiguration, which holds the host's paths and TAP names
    /// rather than a server and credentials.
    /// </summary>
    public class OpenVpnConfiguration
    {
        public Server Server { get; set; }
        public VpnUser Credentials { get; set; }
        public OpenVpnScrambleMode? ScrambleMode { get; set; }
        public OpenVpnCompLzoType CompLzo { get; set; }
        public string OpenVpnDirectory { get; set; }
        public string OpenVpnFileName { get; set; }
        public string ConfigurationDirectory { get; set; }
        public string ConfigurationFileName { get; set; }
        public string CertificateFileName { get; set; }
    }

    // The server is kept, not copied: its hostname is read when the connection starts
    public class OpenVpnConfigurationBuilder
    {
        private readonly OpenVpnConfiguration _configuration = new();

        public OpenVpnConfigurationBuilder SetServer(Server server) => With(() => _configuration.Server = server);

        public OpenVpnConfigurationBuilder SetCredentials(VpnUser credentials) => With(() => _configuration.Credentials = credentials);

        public OpenVpnConfigurationBuilder SetScrambleMode(OpenVpnScrambleMode mode) => With(() => _configuration.ScrambleMode = mode);

        public OpenVpnConfigurationBuilder SetCompLzo(OpenVpnCompLzoType type) => With(() => _configuration.CompLzo = type);

        public OpenVpnConfigurationBuilder SetOpenVpnDirectory(string directory) => With(() => _configuration.OpenVpnDirectory = directory);

        public OpenVpnConfigurationBuilder SetOpenVpnFileName(string fileName) => With(() => _configuration.OpenVpnFileName = fileName);

        public OpenVpnConfigurationBuilder SetConfigurationDirectory(string directory) => With(() => _configuration.ConfigurationDirectory = directory);

        public OpenVpnConfigurationBuilder SetConfigurationFileName(string fileName) => With(() => _configuration.ConfigurationFileName = fileName);

        public OpenVpnConfigurationBuilder SetCertificateFileName(string fileName) => With(() => _configuration.CertificateFileName = fileName);

        public OpenVpnConfiguration GetResult() => _configuration;

        /// <summary>
        /// Runs the assignment and returns this, which is what lets each setter be one expression.
        /// </summary>
        private OpenVpnConfigurationBuilder With(Action set)
        {
            set();
            return this;
        }
    }
}
