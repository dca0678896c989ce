/*
 * Shapes of API answers: a public IP address with its place, and a server with the protocols it
 * accepts and its preshared key.
 */
namespace VpnCommonFramework.Api.WhitelabelVpn.Entities
{
    public class IpGeoEntity
    {
        public string ip { get; set; }
        public Location Location { get; set; }
    }

    public class ServerEntity
    {
        public string Hostname { get; set; }
        public List<ConnectionType> ConnectionTypes { get; set; } = [];
        public string PresharedKey { get; set; }
    }
}
