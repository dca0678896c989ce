/*
 * Errors for API answers that are empty, unreadable or carry a failing status.
 */
namespace VpnCommonFramework.Api
{
    public class ApiNoContentException(string message) : Exception(message);

    public class ApiInvalidResponseException(string message, Exception innerException = null) : Exception(message, innerException);
}
