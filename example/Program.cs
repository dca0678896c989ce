// Signs in, lists the locations, connects to the first one, disconnects and signs out.
// Usage (from the repository's root, with the stub running): dotnet run --project example -- USER PASSWORD [TYPE]
using System.Reactive.Linq;
using VpnClientSdk;
using VpnSDK.Public;
using VpnSDK.Public.Constants;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Interfaces;

var type = args.Length > 2 ? Enum.Parse<NetworkConnectionType>(args[2]) : NetworkConnectionType.OpenVPN;
var sdk = VpnSdkFactory.Create(new ExampleBackend());
// Subscribing before Login means position and account updates raised during sign-in are printed
// too.
sdk.WhenUserLocationChanged.Subscribe(p => Console.WriteLine($"Position: {p.Status} {p.IPAddress} {p.City} {p.Country}"));
sdk.WhenAccountInfoChanged.Subscribe(u => Console.WriteLine($"Account: {u.VpnUsername}"));

// Awaiting an observable waits for it to complete and yields its last value; Do prints every
// status on the way.
await sdk.Login(args[0], args[1]).Do(s => Console.WriteLine($"Login: {s}"));
// Error messages are printed but do not end the wait; only a Refreshed message lets the program go
// on to read the list.
await sdk.WhenLocationListChanged.Do(m => Console.WriteLine($"Location list: {m.Status} {m.Exception?.Message}"))
    .FirstAsync(m => m.Status == RefreshLocationListStatus.Refreshed);
foreach (var location in sdk.GetLocations().Items)
{
    Console.WriteLine($"  {location.City}, {location.Country}");
}
foreach (var region in sdk.RegionsList.Items)
{
    Console.WriteLine($"  region {region.Country} ({region.CountryCode})");
}

// Connects to the first location in list order; FirstAsync resolves on Connected and throws
// InvalidOperationException if the stream completes without ever reaching it.
await sdk.Connect(sdk.GetLocations().Items.First(), new ExampleConfiguration(type))
    .Do(s => Console.WriteLine($"Connect ({type}): {s}"))
    .FirstAsync(s => s == ConnectionStatus.Connected);
await sdk.Disconnect().Do(s => Console.WriteLine($"Disconnect: {s}"));
await sdk.Logout().Do(s => Console.WriteLine($"Logout: {s}"));

// Points at the stand-ins: the VPN API stub (VPN_API_URL, by default http://127.0.0.1:5080/) and stubs/openvpn
internal class ExampleBackend : IVpnBackend
{
    private readonly string _apiUrl = Environment.GetEnvironmentVariable("VPN_API_URL") ?? "http://127.0.0.1:5080/";

    public string GetLoggerFilePath() => Path.Combine(Path.GetTempPath(), "vpnsdk-example.log");
    public string GetApiUrl() => _apiUrl;
    public string GetFirewallUrl() => _apiUrl + "firewall";
    public RasConfiguration GetRasConfiguration() => new() { RasDeviceDescription = "VpnSDK example" };
    public Dictionary<NetworkConnectionType, bool> GetAvailableVpnTypes() => Enum.GetValues<NetworkConnectionType>().ToDictionary(t => t, _ => true);

    /// <summary>
    /// OpenVpnDirectory is resolved against the current directory, which is why the usage runs from
    /// the repository root.
    /// </summary>
    public OpenVpnConfiguration GetOpenVpnConfiguration() => new()
    {
        TapDeviceDescription = "tap0901",
        TapDeviceName = "tap0901",
        OpenVpnDirectory = Path.GetFullPath("stubs/openvpn"),
        OpenVpnExecutableFileName = "openvpn",
        OpenVpnConfigDirectory = "config",
        OpenVpnConfigFileName = "example.ovpn",
        OpenVpnCertificateFileName = "ca.crt"
    };
}

internal record ExampleConfiguration(NetworkConnectionType ConnectionType) : IConnectionConfiguration;
