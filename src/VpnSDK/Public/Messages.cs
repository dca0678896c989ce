/*
 * Messages carried by the SDK's streams: a location-list refresh status, fixed at construction
 * with an optional exception, and a mutable report of the user's position and public IP address.
 */
using System.Net;
using VpnSDK.Public.Enums;

namespace VpnSDK.Public.Messages
{
    public class RefreshLocationListMessage
    {
        public RefreshLocationListMessage(RefreshLocationListStatus status, Exception exception = null)
        {
            Status = status;
            Exception = exception;
        }

        public RefreshLocationListStatus Status { get; }
        public Exception Exception { get; }
    }

    public class PositionInfoEventArgs : EventArgs
    {
        public PositionInfoStatus Status { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string CountryCode { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public IPAddress IPAddress { get; set; }
    }
}
