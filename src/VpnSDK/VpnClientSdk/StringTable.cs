/*
 * Maps fixed numbers to the SDK's texts: log messages, user-facing error texts, and log layout
 * pieces written as ${...} placeholders, some of them paired with a field name such as "time" with
 * "${longdate}".
 */
namespace VpnClientSdk
{
    // The SDK's string table: VpnSdkClient asks for each text by its number.
    internal static class StringTable
    {
        internal static string Get(int id) => id switch
        {
            0 => "VpnSDK",
            28 => "VpnSDK version {0}",
            88 => "Starting the web API client",
            150 => "The firewall service could not be loaded: running without a firewall",
            222 => "Setting up the location lists",
            288 => "VpnSDK is ready",
            336 => "The backend does not offer the protocol {0}",
            382 => "No server for this location and connection type",
            442 => "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}",
            648 => "{0} log",
            730 => "time",
            752 => "${longdate}",
            846 => "level",
            860 => "${level:uppercase=true}",
            910 => "logger",
            930 => "${logger}",
            982 => "message",
            1000 => "${message}",
            1024 => "exception",
            1046 => "${exception:format=tostring}",
            1178 => "file",
            1204 => "*",
            1226 => "debugger",
            1252 => "Signed out",
            1306 => "The location list was asked for with no user signed in",
            1434 => "Sign in before asking for the location list",
            1492 => "Refreshing the position before sign-in failed",
            1596 => "Signed in",
            1656 => "The API's answer to sign-in was empty or unreadable",
            1734 => "Sign-in failed",
            1822 => "Sign-in failed: check the user name and password",
            1860 => "The VPN connection failed",
            1900 => "Refreshing the location list failed",
            2014 => "The location list could not be fetched",
            _ => throw new ArgumentOutOfRangeException(nameof(id))
        };
    }
}
