/*
 * Talks to the VPN web API over one HttpClient whose relative paths resolve against the backend's
 * API URL. Sign-in must come first: AuthenticateWithPassword stores the access token that
 * LocationsListUpdate sends as a Bearer header. Each list update refills two DynamicData lists,
 * locations and one region per country, which ServerToConnect then searches to pick a server for a
 * location and protocol. GetPublicIP needs no token and reports failure as null.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DynamicData;
using NLog;
using NLog.Config;
using VpnCommonFramework.Api;
using VpnCommonFramework.Api.WhitelabelVpn.Entities;
using VpnSDK.Public.Exceptions;
using VpnSDK.Public.Interfaces;

namespace VpnCommonFramework
{
    // Client of the brand's VPN web API: sign-in, location list, public IP address and its place
    public class ApiClientFactory
    {
        private readonly Logger _logger;
        private readonly HttpClient _httpClient;
        private readonly SourceList<ILocation> _locations = new();
        private readonly SourceList<ILocation> _regions = new();
        private string _accessToken;

        /// <summary>
        /// Relative paths follow URI resolution, so the base address needs a trailing slash for its
        /// last path segment to be kept.
        /// </summary>
        private ApiClientFactory(Logger logger, Uri apiUrl)
        {
            _logger = logger;
            _httpClient = new HttpClient { BaseAddress = apiUrl };
        }

        public static ApiClientFactory LoadConfiguration(LoggingConfiguration loggingConfiguration, IVpnBackend backend)
        {
            return new ApiClientFactory(loggingConfiguration.LogFactory.GetLogger(nameof(ApiClientFactory)), new Uri(backend.GetApiUrl()));
        }

        public SourceList<ILocation> SourceListOfLocations() => _locations;

        public SourceList<ILocation> RegionsList() => _regions;

        public async Task<IUser> AuthenticateWithPassword(string username, string password)
        {
            // 401 is checked before the general success test so that refused credentials surface
            // as VpnSDKOAuthException rather than ApiInvalidResponseException.
            var response = await _httpClient.PostAsJsonAsync("auth", new { username, password });
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new VpnSDKOAuthException($"The credentials of {username} were refused");
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiInvalidResponseException($"Sign-in answered {(int)response.StatusCode}");
            }

            var content = await response.Content.ReadAsStringAsync();
            LocationUser user;
            try
            {
                // An empty or whitespace body becomes null and is reported as
                // ApiNoContentException below; the Web options match camelCase names
                // case-insensitively.
                user = string.IsNullOrWhiteSpace(content) ? null : JsonSerializer.Deserialize<LocationUser>(content, JsonSerializerOptions.Web);
            }
            catch (JsonException e)
            {
                throw new ApiInvalidResponseException("The sign-in answer is unreadable", e);
            }
            // Replaces any earlier token, so a second sign-in switches later list requests to the
            // new user.
            _accessToken = (user ?? throw new ApiNoContentException("The sign-in answer is empty")).GetAccessToken();
            return user;
        }

        public async Task LocationsListUpdate()
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "locations");
            // Fails before sending anything when no sign-in has stored a token.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken ?? throw new VpnSDKOAuthException("No user is signed in"));
            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new VpnSDKOAuthException("The access token was refused");
            }

            // Statuses other than 401 and success throw HttpRequestException from
            // EnsureSuccessStatusCode.
            var locations = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<List<Location>>();
            // Location does not override equality, so EditDiff's default comparer treats every
            // fetched item as new and the refresh replaces the whole list.
            _locations.EditDiff(locations);
            // DistinctBy keeps the first location of each country code: Paris FR, Lyon FR, Berlin
            // DE give regions FR and DE, with no city, servers or coordinates.
            _regions.EditDiff(locations.DistinctBy(l => l.CountryCode)
                .Select(l => new Location { Country = l.Country, CountryCode = l.CountryCode }));
        }

        // A region (no city) matches every city of its country
        public Server ServerToConnect(ILocation location, IConnectionConfiguration configuration)
        {
            // NetworkConnectionType and ConnectionType list the same names in the same order, so
            // the integer cast maps, for example, SSTP (1) to SSTP.
            var connectionType = (ConnectionType)configuration.ConnectionType;
            // Searches only the fetched locations, in list order, and returns the first server
            // offering the protocol, or null when none does.
            return (from known in _locations.Items.OfType<Location>()
                    where known.CountryCode == location.CountryCode && (string.IsNullOrEmpty(location.City) || known.City == location.City)
                    from server in known.Servers
                    where server.ConnectionTypes.Contains(connectionType)
                    select new Server { Hostname = server.Hostname, ConnectionType = connectionType, PresharedKey = server.PresharedKey, Location = known })
                .FirstOrDefault();
        }

        // Null when the request fails or a newer one cancels it
        public async Task<IpGeoEntity> GetPublicIP(CancellationToken cancellationToken)
        {
            try
            {
                return await _httpClient.GetFromJsonAsync<IpGeoEntity>("ip", cancellationToken);
            }
            catch (Exception e)
            {
                _logger.Warn(e, "The public IP address could not be fetched");
                return null;
            }
        }
    }
}
