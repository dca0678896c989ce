/*
 * Fluent builder for a RAS connection's settings in the same shape as the OpenVPN builder: each
 * setter writes the one shared RasConfiguration and returns the builder, and GetResult returns
 * that object itself. Flags combine with |, e.g. RequireMSChap2 | UsePreshareKey is 5.
 */
namespace VpnCommonFramework.Vpn.Ras.Configuration
{
    public class RasConfiguration
    {
        public string ConnectionName { get; set; }
        public Server Server { get; set; }
        public VpnUser Credentials { get; set; }
        /// <summary>
        /// Decides whether the phonebook entry gets a preshared key line.
        /// </summary>
        public RasConnectionFlags Flags { get; set; }
    }

    // The server is kept, not copied: its hostname is read when the connection starts
    public class RasConfigurationBuilder
    {
        private readonly RasConfiguration _configuration = new();

        public RasConfigurationBuilder SetConnectionName(string name) => With(() => _configuration.ConnectionName = name);

        public RasConfigurationBuilder SetServer(Server server) => With(() => _configuration.Server = server);

        public RasConfigurationBuilder SetCredentials(VpnUser credentials) => With(() => _configuration.Credentials = credentials);

        public RasConfigurationBuilder SetRasConnectionFlags(RasConnectionFlags flags) => With(() => _configuration.Flags = flags);

        public RasConfiguration GetResult() => _configuration;

        private RasConfigurationBuilder With(Action set)
        {
            set();
            return this;
        }
    }
}
