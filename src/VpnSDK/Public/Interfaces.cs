/*
 * Public surface of the SDK. ISDK is driven as the example does: Login, wait for a Refreshed
 * location list, Connect to a location with a configuration, then Disconnect and Logout, each step
 * answering with an observable status stream. IVpnBackend is what the host implements to supply
 * URLs, paths and the protocols it allows; IConnectionConfiguration only picks the protocol.
 */
using System.Reactive.Subjects;
using DynamicData;
using VpnSDK.Public.Constants;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Messages;

namespace VpnSDK.Public.Interfaces
{
    public interface ISDK
    {
        IObservable<RefreshLocationListMessage> WhenLocationListChanged { get; }
        IObservable<PositionInfoEventArgs> WhenUserLocationChanged { get; }
        IObservable<IUser> WhenAccountInfoChanged { get; }
        SourceList<ILocation> RegionsList { get; }
        bool AllowOnlyVPNConnectivity { get; set; }
        bool AllowLANTraffic { get; set; }
        bool TapDriverInstalled { get; }
        SourceList<ILocation> GetLocations();
        IUser GetCurrentUser();
        /// <summary>
        /// A connectable observable shares one subscription and emits nothing until its Connect
        /// method is called.
        /// </summary>
        IConnectableObservable<ConnectionStatus> GetConnectionStatusStream();
        IObservable<AuthenticationStatus> Login(string username, string password);
        IObservable<AuthenticationStatus> Logout();
        IObservable<ConnectionStatus> Connect(ILocation location, IConnectionConfiguration config);
        IObservable<bool> InstallTapDriver();
        void CancelConnectionProcess();
        Dictionary<NetworkConnectionType, bool> GetAvailableVpnTypes();
        IObservable<ConnectionStatus> Disconnect();
    }

    public interface IUser
    {
        string VpnUsername { get; }
        string VpnPassword { get; }
    }

    public interface ILocation
    {
        /// <summary>
        /// City may be empty for a region, which then matches every city of its country when a
        /// server is chosen.
        /// </summary>
        string City { get; }
        string Country { get; }
        string CountryCode { get; }
        double Latitude { get; }
        double Longitude { get; }
    }

    public interface IConnectionConfiguration
    {
        NetworkConnectionType ConnectionType { get; }
    }

    public interface IVpnBackend
    {
        string GetLoggerFilePath();
        string GetApiUrl();
        string GetFirewallUrl();
        OpenVpnConfiguration GetOpenVpnConfiguration();
        RasConfiguration GetRasConfiguration();
        Dictionary<NetworkConnectionType, bool> GetAvailableVpnTypes();
    }
}
