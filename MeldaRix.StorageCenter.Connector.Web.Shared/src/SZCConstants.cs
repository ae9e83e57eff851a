/*
 * Fixed error message texts shared by the connector, covering expired tokens, unfound or invalid
 * requests, invalid paths, and a generic retry message.
 */
namespace MeldaRix.StorageCenter.Connector.Web.Shared
{
    public class SZCConstants
    {
        public const string TOKEN_EXPIRED = "Token is Expired";
        public const string REQUEST_NOT_FOUND_OR_INVALID = "Resource Not Found OR Invalid Request";
        public const string INVALID_REQUEST = "Invalid Request";
        public const string INVALID_PATH = "Invalid Path";
        public const string GenericErrorMessage = "An error occurred. Please try again.";
    }
}
