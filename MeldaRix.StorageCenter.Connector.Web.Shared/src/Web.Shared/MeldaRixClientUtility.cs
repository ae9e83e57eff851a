using System.Collections.Generic;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.StorageCenter.Web.Shared
{
    public interface IMeldaRixClientUtility
    {
        List<string> GetConnectorEventUserTypes(User user);
    }

    public class MeldaRixClientUtility : IMeldaRixClientUtility
    {
        /// <summary>
        /// The kinds of user an event is attributed to are the cloud user's roles.
        /// </summary>
        public List<string> GetConnectorEventUserTypes(User user)
        {
            return user.Roles != null ? new List<string>(user.Roles) : new List<string>();
        }
    }
}
