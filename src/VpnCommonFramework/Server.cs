/*
 * A server picked for a connection with its protocol; in JSON the protocol is written and read by
 * name, such as "SSTP".
 */
using System.Text.Json.Serialization;

namespace VpnCommonFramework
{
    [JsonConverter(typeof(JsonStringEnumConverter<ConnectionType>))]
    public enum ConnectionType { OpenVPN, SSTP, IKEv2, PPTP, L2TP }

    public class Server
    {
        public string Hostname { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public string PresharedKey { get; set; }
        public Location Location { get; set; }
    }
}
