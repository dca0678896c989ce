/*
 * Host-supplied settings read through IVpnBackend: OpenVPN's folders, program and file names with
 * the TAP device's name, and the description of the RAS device.
 */
namespace VpnSDK.Public
{
    public class OpenVpnConfiguration
    {
        public string TapDeviceDescription { get; set; }
        public string TapDeviceName { get; set; }
        public string OpenVpnDirectory { get; set; }
        public string OpenVpnExecutableFileName { get; set; }
        public string OpenVpnConfigDirectory { get; set; }
        public string OpenVpnConfigFileName { get; set; }
        public string OpenVpnCertificateFileName { get; set; }
    }

    public class RasConfiguration
    {
        public string RasDeviceDescription { get; set; }
    }
}
