/*
 * Errors the SDK raises, all deriving from VpnSDKBaseException so one catch can take any of them.
 * VpnSDKOAuthException is thrown for refused credentials, a refused token or a missing sign-in,
 * and VpnSDKConnectionException carries rasdial's last output line; ApiNoContentException and
 * ApiInvalidResponseException do not derive from the base.
 */
namespace VpnSDK.Public.Exceptions
{
    public class VpnSDKBaseException(string message, Exception innerException = null) : Exception(message, innerException);

    public class VpnSDKAPIException(string message, Exception innerException) : VpnSDKBaseException(message, innerException);

    public class VpnSDKAuthenticationException(string message, Exception innerException) : VpnSDKBaseException(message, innerException);

    public class VpnSDKUnsupportedProtocolException(string message) : VpnSDKBaseException(message);

    public class VpnSDKNullLocationException(string message) : VpnSDKBaseException(message);

    public class VpnSDKConnectionException(string message, Exception innerException = null) : VpnSDKBaseException(message, innerException);

    public class VpnSDKConnectionTerminatedException(string message, Exception innerException = null) : VpnSDKBaseException(message, innerException);

    public class VpnSDKOAuthException(string message) : VpnSDKBaseException(message);

    public class VpnSDKNotAuthorizedException(string message) : VpnSDKBaseException(message);

    public class VpnSDKFetchLocationsException(string message, Exception innerException) : VpnSDKBaseException(message, innerException);
}
