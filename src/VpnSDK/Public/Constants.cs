/*
 * Protocols a caller may ask for; names and order match the framework's ConnectionType.
 */
namespace VpnSDK.Public.Constants
{
    public enum NetworkConnectionType { OpenVPN, SSTP, IKEv2, PPTP, L2TP }
}
