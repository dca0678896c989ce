/*
 * A place from the API's location list with the servers it offers; regions made from it carry only
 * country and country code.
 */
using VpnCommonFramework.Api.WhitelabelVpn.Entities;
using VpnSDK.Public.Interfaces;

namespace VpnCommonFramework
{
    public class Location : ILocation
    {
        public string City { get; set; }
        public string Country { get; set; }
        public string CountryCode { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public List<ServerEntity> Servers { get; set; } = [];
    }
}
