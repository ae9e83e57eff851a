using Microsoft.AspNetCore.Authorization;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Attributes
{
    /// <summary>
    /// Lets in only callers that pass the named policy.
    /// </summary>
    public class CifsAuthorizeAttribute : AuthorizeAttribute
    {
        public CifsAuthorizeAttribute(params string[] policies)
        {
            Policy = string.Join(",", policies);
        }
    }
}
