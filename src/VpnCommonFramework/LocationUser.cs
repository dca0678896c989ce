/*
 * The signed-in user as read from the sign-in answer; JsonInclude lets the serializer fill the
 * private access token and photo address, which are then reached only through the Get and Set
 * methods.
 */
using System.Text.Json.Serialization;
using VpnSDK.Public.Interfaces;

namespace VpnCommonFramework
{
    public class LocationUser : IUser
    {
        public string VpnUsername { get; set; }
        public string VpnPassword { get; set; }

        [JsonInclude]
        private string AccessToken { get; set; }

        [JsonInclude]
        private Uri ProfilePhotoUri { get; set; }

        public string GetAccessToken() => AccessToken;

        public void SetAccessToken(string accessToken) => AccessToken = accessToken;

        public Uri GetProfilPhotoUri() => ProfilePhotoUri;

        public void SetProfilPhotoUri(Uri profilePhotoUri) => ProfilePhotoUri = profilePhotoUri;
    }
}
