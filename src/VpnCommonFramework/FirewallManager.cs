/*
 * Sends each firewall setting as a small JSON object POSTed to the firewall URL, for example
 * {"blockLanTraffic":true}. Each call blocks the caller for up to five seconds, and a failed
 * request is logged as a warning and swallowed, so no request failure reaches the caller.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using NLog;
using NLog.Config;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Interfaces;

namespace VpnCommonFramework
{
    // Client of the local firewall service, which owns the OS firewall rules (kill switch)
    public class FirewallManager
    {
        private readonly Logger _logger;
        private readonly Uri _firewallUrl;
        private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };

        private FirewallManager(Logger logger, Uri firewallUrl)
        {
            _logger = logger;
            _firewallUrl = firewallUrl;
        }

        public static FirewallManager LoadConfiguration(LoggingConfiguration loggingConfiguration, IVpnBackend backend)
        {
            return new FirewallManager(loggingConfiguration.LogFactory.GetLogger(nameof(FirewallManager)), new Uri(backend.GetFirewallUrl()));
        }

        /// <summary>
        /// Clears the User-Agent first so repeated calls replace it instead of adding values; it
        /// becomes the SDK assembly's name and version.
        /// </summary>
        public void SetHeaders()
        {
            var sdk = typeof(FirewallManager).Assembly.GetName();
            _httpClient.DefaultRequestHeaders.UserAgent.Clear();
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(sdk.Name, sdk.Version.ToString()));
        }

        public void SetBlockLanTraffic(bool blockLanTraffic) => Send(new { blockLanTraffic });

        public void SetAllowLanTraffic(bool allowLanTraffic) => Send(new { allowLanTraffic });

        /// <summary>
        /// A null server sends null hostname, city and country alongside the status name.
        /// </summary>
        public void SetConnectionStatus(ConnectionStatus status, Server server) => Send(new
        {
            status = status.ToString(),
            hostname = server?.Hostname,
            city = server?.Location.City,
            country = server?.Location.Country
        });

        public void SignOut() => Send(new { signedOut = true });

        private void Send(object setting)
        {
            try
            {
                _httpClient.Send(new HttpRequestMessage(HttpMethod.Post, _firewallUrl) { Content = JsonContent.Create(setting) })
                    .EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                // The anonymous object's ToString puts the setting in the log, e.g. { signedOut =
                // True }.
                _logger.Warn(e, "The firewall service did not take {0}", setting);
            }
        }
    }
}
