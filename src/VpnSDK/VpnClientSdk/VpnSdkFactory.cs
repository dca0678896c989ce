/*
 * Builds the SDK entry point over the host's backend; each call creates a new client.
 */
using VpnSDK.Public.Interfaces;

namespace VpnClientSdk
{
    public static class VpnSdkFactory
    {
        public static ISDK Create(IVpnBackend backend) => new VpnSdkClient(backend);
    }
}
