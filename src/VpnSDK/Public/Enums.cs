/*
 * States the SDK reports; the first four ConnectionStatus names match VpnConnectionStatus so the
 * framework can map them by name.
 */
namespace VpnSDK.Public.Enums
{
    public enum ConnectionStatus { Connecting, Connected, Disconnecting, Disconnected, Failed, Cancelled }

    public enum AuthenticationStatus { NotAuthenticated, Authenticating, Authenticated }

    public enum PositionInfoStatus { Updating, Updated }

    public enum RefreshLocationListStatus { Refreshing, Refreshed, Error }
}
