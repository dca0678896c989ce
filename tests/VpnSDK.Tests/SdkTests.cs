/*
 * xUnit tests drive the SDK end to end against the stub web API and firewall server, started once
 * per process, and an openvpn program from the stubs folder. All SDK instances share one static
 * OpenVpnConfiguration. Tests that change it restore it in finally blocks, and the stub firewall
 * keeps what it was sent across tests. SignIn creates an SDK, logs in and waits for the location
 * list. Connect waits for both the Connected status and a position update, so checks made after it
 * see the firewall and position state.
 */
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.Json.Nodes;
using VpnClientSdk;
using VpnSDK.Public;
using VpnSDK.Public.Constants;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Exceptions;
using VpnSDK.Public.Interfaces;
using Xunit;
using static VpnSDK.Public.Constants.NetworkConnectionType;
using static VpnSDK.Public.Enums.ConnectionStatus;

namespace VpnSDK.Tests;

public class SdkTests
{
    /// <summary>
    /// Five levels up from the test output folder reaches the repository root, assuming the usual
    /// bin/&lt;configuration&gt;/&lt;framework&gt; layout.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
    /// <summary>
    /// Static fields initialize in textual order, so Stubs is already set when StartStub runs.
    /// Moving this line above it would break the PATH change.
    /// </summary>
    private static readonly string ApiUrl = StartStub();

    // The SDK's VpnConnectionService is one per process: every SDK here shares this configuration
    private static readonly OpenVpnConfiguration OpenVpn = new()
    {
        TapDeviceDescription = "lo",
        TapDeviceName = "tap0901",
        OpenVpnDirectory = Path.Combine(Stubs, "openvpn"),
        OpenVpnExecutableFileName = "openvpn",
        OpenVpnConfigDirectory = "openvpn config", // a blank in the path, as under "Program Files"
        OpenVpnConfigFileName = "client.ovpn",
        OpenVpnCertificateFileName = "ca.crt"
    };

    private static string StartStub()
    {
        // Programs in the stubs folder are found before any of the same name elsewhere; the ':'
        // separator fits Unix-like systems.
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Port 0 lets the system pick a free port, and Urls gives the real address once the server
        // has started. The trailing slash lets "firewall" be appended directly.
        return VpnApiStub.Start("--urls", "http://127.0.0.1:0").Urls.First() + "/";
    }

    /// <summary>
    /// Each instance gets its own log file, named with a fresh GUID, so tests never read one
    /// another's log lines. FirewallUrl and VpnTypes are left writable so a test can drop the
    /// firewall or turn off a connection type.
    /// </summary>
    private sealed class Backend : IVpnBackend
    {
        public readonly string LogFile = Path.Combine(Path.GetTempPath(), $"vpnsdk-{Guid.NewGuid()}.log");
        public string FirewallUrl = ApiUrl + "firewall";
        public readonly Dictionary<NetworkConnectionType, bool> VpnTypes = Enum.GetValues<NetworkConnectionType>().ToDictionary(t => t, _ => true);

        public string GetLoggerFilePath() => LogFile;
        public string GetApiUrl() => ApiUrl;
        public string GetFirewallUrl() => FirewallUrl;
        public OpenVpnConfiguration GetOpenVpnConfiguration() => OpenVpn;
        public RasConfiguration GetRasConfiguration() => new() { RasDeviceDescription = "VpnSDK test" };
        public Dictionary<NetworkConnectionType, bool> GetAvailableVpnTypes() => VpnTypes;
    }

    private sealed record Configuration(NetworkConnectionType ConnectionType) : IConnectionConfiguration;

    /// <summary>
    /// Every user signs in with the password "wonderland". The method returns only after the first
    /// Refreshed message, so GetLocations is already filled.
    /// </summary>
    private static async Task<ISDK> SignIn(Backend backend = null, string user = "alice")
    {
        var sdk = VpnSdkFactory.Create(backend ?? new Backend());
        await sdk.Login(user, "wonderland");
        await sdk.WhenLocationListChanged.FirstAsync(m => m.Status == RefreshLocationListStatus.Refreshed);
        return sdk;
    }

    /// <summary>
    /// Single throws unless exactly one location has that city.
    /// </summary>
    private static ILocation City(ISDK sdk, string city) => sdk.GetLocations().Items.Single(l => l.City == city);

    // Returns once the SDK has told the firewall and refreshed the position
    private static async Task<IList<ConnectionStatus>> Connect(ISDK sdk, ILocation location, NetworkConnectionType type)
    {
        // ToTask subscribes right away, so a position update raised during Connect is not missed.
        var position = sdk.WhenUserLocationChanged.FirstAsync(p => p.Status == PositionInfoStatus.Updated).ToTask();
        // TakeUntil keeps the Connected status itself and then completes, giving for example
        // [Connecting, Connected], although the connection stays up.
        var statuses = await sdk.Connect(location, new Configuration(type)).TakeUntil(s => s == Connected).ToList();
        await position;
        return statuses;
    }

    private static async Task<JsonNode> Firewall() => JsonNode.Parse(await new HttpClient().GetStringAsync(ApiUrl + "firewall"));

    /// <summary>
    /// Polls up to 50 times, 100 ms apart (about 5 seconds), and reports whether no process named
    /// openvpn is left on the machine.
    /// </summary>
    private static async Task<bool> OpenVpnEnded()
    {
        for (var i = 0; i < 50 && Process.GetProcessesByName("openvpn").Length > 0; i++)
        {
            await Task.Delay(100);
        }
        return Process.GetProcessesByName("openvpn").Length == 0;
    }

    [Fact]
    public void CreatingTheSdkWritesItsStartToTheLogFile()
    {
        var backend = new Backend();
        VpnSdkFactory.Create(backend);
        // Create writes the log before it returns, so the file can be read without waiting.
        var log = File.ReadAllText(backend.LogFile);
        Assert.Contains("\"message\": \"VpnSDK version 1.0.0.0\"", log);
        Assert.Contains("\"message\": \"VpnSDK is ready\"", log);
    }

    [Fact]
    public async Task LoginGivesTheUserAndRefusesAWrongPassword()
    {
        var sdk = VpnSdkFactory.Create(new Backend());
        // Subscribes before Login so the first account change is captured.
        var account = sdk.WhenAccountInfoChanged.FirstAsync().ToTask();
        Assert.Equal([AuthenticationStatus.Authenticating, AuthenticationStatus.Authenticated], await sdk.Login("alice", "wonderland").ToList());
        Assert.Equal("vpn-alice", sdk.GetCurrentUser().VpnUsername);
        Assert.Same(sdk.GetCurrentUser(), await account);
        // A fresh SDK, so the earlier successful sign-in plays no part in this check.
        await Assert.ThrowsAsync<VpnSDKAuthenticationException>(() => VpnSdkFactory.Create(new Backend()).Login("alice", "wrong").ToTask());
    }

    [Fact]
    public async Task LogoutDropsTheConnectionAndTellsTheFirewall()
    {
        var sdk = await SignIn();
        await Connect(sdk, City(sdk, "Berlin"), OpenVPN);
        Assert.Equal([AuthenticationStatus.NotAuthenticated], await sdk.Logout().ToList());
        Assert.Null(sdk.GetCurrentUser());
        Assert.True(await OpenVpnEnded());
        // The stub keeps every key it was posted, so "signedOut" shows what the SDK sent at
        // logout.
        Assert.True((bool)(await Firewall())["signedOut"]);
    }

    [Fact]
    public async Task LocationListNeedsASignedInUserThenFillsLocationsAndRegions()
    {
        var sdk = VpnSdkFactory.Create(new Backend());
        // Before any sign-in, the first location list message is already an error.
        var first = await sdk.WhenLocationListChanged.FirstAsync();
        Assert.Equal(RefreshLocationListStatus.Error, first.Status);
        Assert.IsType<VpnSDKNotAuthorizedException>(first.Exception);

        await sdk.Login("alice", "wonderland");
        var messages = await sdk.WhenLocationListChanged.Take(2).ToList();
        Assert.Equal([RefreshLocationListStatus.Refreshing, RefreshLocationListStatus.Refreshed], messages.Select(m => m.Status));
        // The order follows the stub's data file.
        Assert.Equal(["Berlin", "Frankfurt", "Paris"], sdk.GetLocations().Items.Select(l => l.City));
        Assert.Equal(["DE", "FR"], sdk.RegionsList.Items.Select(l => l.CountryCode));
    }

    [Fact]
    public async Task OpenVpnConnectsScrambledToAServerWithAKey()
    {
        var backend = new Backend();
        var sdk = await SignIn(backend);
        var position = sdk.WhenUserLocationChanged.FirstAsync(p => p.Status == PositionInfoStatus.Updated).ToTask();
        Assert.Equal([Connecting, Connected], await Connect(sdk, City(sdk, "Frankfurt"), OpenVPN));
        // The status stream gives the earlier Connecting and Connected statuses to a subscriber
        // that arrives after the connection is made.
        Assert.Equal([Connecting, Connected], await sdk.GetConnectionStatusStream().Take(2).ToList());
        Assert.Equal("Frankfurt", (await position).City);
        // OpenVpnConnection writes the config at this path and builds the scramble line from the
        // mode and the server's key.
        Assert.Contains("scramble obfuscate de-fra-scramble-key", File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "openvpn config", "client.ovpn")));
        // The program's output reaches the SDK log.
        Assert.Contains("Initialization Sequence Completed", File.ReadAllText(backend.LogFile));
        var firewall = await Firewall();
        Assert.Equal(("Connected", "ovpn-scramble.de-fra.vpn.test"), ((string)firewall["status"], (string)firewall["hostname"]));
        await sdk.Disconnect();
    }

    /// <summary>
    /// Each row gives a type, a region, the host expected in the phonebook and the expected flags.
    /// </summary>
    [Theory]
    [InlineData(SSTP, "DE", "sstpvpn.de-ber.vpn.test", "RequireMSChap2")]
    [InlineData(IKEv2, "DE", "sstpvpn.de-ber.vpn.test", "RequireEap")]
    [InlineData(PPTP, "FR", "sstp.fr-par.vpn.test", "RequireMSChap2")]
    [InlineData(L2TP, "DE", "sstp.de-ber.vpn.test", "RequireMSChap2, UsePreshareKey")]
    public async Task RasDialsTheHostChosenForItsType(NetworkConnectionType type, string region, string hostname, string flags)
    {
        var sdk = await SignIn();
        Assert.Equal([Connecting, Connected], await Connect(sdk, sdk.RegionsList.Items.Single(r => r.CountryCode == region), type));
        var entry = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "VpnSDK.pbk"));
        Assert.Contains($"PhoneNumber={hostname}", entry);
        Assert.Contains($"Flags={flags}", entry);
        // The preshared key line must appear exactly when the type is L2TP.
        Assert.Equal(type == L2TP, entry.Contains("PresharedKey=de-ber-l2tp-key"));
        Assert.Equal([Disconnecting, Disconnected], await sdk.Disconnect().ToList());
    }

    [Fact]
    public async Task CancelWhileConnectingGivesCancelledAndEndsTheProgram()
    {
        var sdk = await SignIn();
        // ToList collects every status until the sequence ends, and ToTask subscribes at once.
        var statuses = sdk.Connect(City(sdk, "Berlin"), new Configuration(OpenVPN)).ToList().ToTask();
        // Waits for the first status so the second Connect below happens while the first is still
        // in progress.
        await sdk.GetConnectionStatusStream().FirstAsync();
        await Assert.ThrowsAsync<VpnSDKConnectionException>(() => sdk.Connect(City(sdk, "Berlin"), new Configuration(OpenVPN)).ToTask());
        sdk.CancelConnectionProcess();
        Assert.Equal([Connecting, Cancelled], await statuses);
        Assert.True(await OpenVpnEnded());
    }

    [Fact]
    public async Task OpenVpnEndingByItselfTerminatesTheConnection()
    {
        var sdk = await SignIn();
        var statuses = sdk.Connect(City(sdk, "Berlin"), new Configuration(OpenVPN)).ToList().ToTask();
        // The Connect sequence stays open after Connected, so killing the program surfaces as an
        // error on it, through OpenVpnConnection's WatchAsync and OnError.
        await sdk.GetConnectionStatusStream().FirstAsync(s => s == Connected);
        foreach (var openVpn in Process.GetProcessesByName("openvpn"))
        {
            openVpn.Kill();
        }
        await Assert.ThrowsAsync<VpnSDKConnectionTerminatedException>(() => statuses);
    }

    [Fact]
    public async Task DisconnectEndsTheProgramAndConnectWorksAgain()
    {
        var sdk = await SignIn();
        await Connect(sdk, City(sdk, "Berlin"), OpenVPN);
        Assert.Equal([Disconnecting, Disconnected], await sdk.Disconnect().ToList());
        Assert.True(await OpenVpnEnded());
        Assert.Equal("Disconnected", (string)(await Firewall())["status"]);
        Assert.Equal([Connecting, Connected], await Connect(sdk, City(sdk, "Berlin"), OpenVPN));
        await sdk.Disconnect();
    }

    [Fact]
    public async Task ConnectFailsWhenOpenVpnCannotStartOrRefusesTheCredentials()
    {
        var sdk = await SignIn();
        // Changes the shared configuration, so the finally block restores it for the tests that
        // follow.
        OpenVpn.OpenVpnExecutableFileName = "missing-openvpn";
        try
        {
            await Assert.ThrowsAsync<VpnSDKConnectionException>(() => sdk.Connect(City(sdk, "Berlin"), new Configuration(OpenVPN)).ToTask());
        }
        finally
        {
            OpenVpn.OpenVpnExecutableFileName = "openvpn";
        }

        // OpenVPN refuses bob's credentials, and OpenVpnConnection puts the AUTH_FAILED output
        // line into the exception message.
        sdk = await SignIn(user: "bob");
        var refused = await Assert.ThrowsAsync<VpnSDKConnectionException>(() => sdk.Connect(City(sdk, "Berlin"), new Configuration(OpenVPN)).ToTask());
        Assert.Contains("AUTH_FAILED", refused.Message);
    }

    [Fact]
    public async Task SigningInAgainRefreshesThePositionFromThePublicIp()
    {
        var sdk = await SignIn();
        // The second value is the one raised by signing in again.
        var positions = sdk.WhenUserLocationChanged.Take(2).ToList().ToTask();
        await sdk.Login("alice", "wonderland");
        var updated = (await positions)[1];
        Assert.Equal(PositionInfoStatus.Updated, updated.Status);
        Assert.Equal(("Lyon", "127.0.0.1"), (updated.City, updated.IPAddress.ToString()));
    }

    [Fact]
    public async Task KillSwitchSettingsReachTheFirewallServiceAtSignInAndAfter()
    {
        var sdk = VpnSdkFactory.Create(new Backend());
        // These are set before sign-in and checked after it, which shows they are sent during
        // Login. Both are set to the same value, so the check does not depend on which property
        // feeds which key.
        sdk.AllowOnlyVPNConnectivity = true;
        sdk.AllowLANTraffic = true;
        await sdk.Login("alice", "wonderland");
        var firewall = await Firewall();
        Assert.Equal((true, true), ((bool)firewall["blockLanTraffic"], (bool)firewall["allowLanTraffic"]));
        // The stub records the request's User-Agent under "sdk".
        Assert.StartsWith("VpnSDK/", (string)firewall["sdk"]);

        sdk.AllowOnlyVPNConnectivity = false;
        sdk.AllowLANTraffic = false;
        firewall = await Firewall();
        Assert.Equal((false, false), ((bool)firewall["blockLanTraffic"], (bool)firewall["allowLanTraffic"]));
    }

    [Fact]
    public async Task WithoutAFirewallServiceTheSdkStillConnects()
    {
        // With no firewall URL, connecting and disconnecting must still work, including after a
        // kill-switch setting changes.
        var sdk = await SignIn(new Backend { FirewallUrl = null });
        sdk.AllowLANTraffic = true;
        Assert.Equal([Connecting, Connected], await Connect(sdk, City(sdk, "Berlin"), OpenVPN));
        Assert.Equal([Disconnecting, Disconnected], await sdk.Disconnect().ToList());
    }

    [Fact]
    public async Task TapDriverIsFoundByItsDescriptionAndInstalls()
    {
        var sdk = VpnSdkFactory.Create(new Backend());
        // "lo" is the loopback interface name on Linux, so the driver counts as installed. A
        // description that no interface has gives false.
        Assert.True(sdk.TapDriverInstalled);
        OpenVpn.TapDeviceDescription = "TAP-Windows Adapter V9";
        try
        {
            Assert.False(sdk.TapDriverInstalled);
        }
        finally
        {
            OpenVpn.TapDeviceDescription = "lo";
        }
        Assert.True(await sdk.InstallTapDriver());
    }

    [Fact]
    public async Task ConnectRefusesATypeTheBackendDoesNotOfferAndALocationWithoutServer()
    {
        var backend = new Backend();
        // PPTP is turned off only for this backend.
        backend.VpnTypes[PPTP] = false;
        var sdk = await SignIn(backend);
        // An unsupported type throws when Connect is called, while the missing-server error below
        // arrives through the returned sequence.
        Assert.Throws<VpnSDKUnsupportedProtocolException>(() => sdk.Connect(City(sdk, "Paris"), new Configuration(PPTP)));
        await Assert.ThrowsAsync<VpnSDKNullLocationException>(() => sdk.Connect(City(sdk, "Paris"), new Configuration(OpenVPN)).ToTask());
    }
}
