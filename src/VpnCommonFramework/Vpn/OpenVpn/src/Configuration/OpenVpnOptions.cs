/*
 * Enumerations for the OpenVPN scramble mode and comp-lzo setting.
 */
namespace VpnCommonFramework.Vpn.OpenVpn.src.Configuration
{
    public enum OpenVpnScrambleMode { Obfuscate }

    public enum OpenVpnCompLzoType { No }
}
