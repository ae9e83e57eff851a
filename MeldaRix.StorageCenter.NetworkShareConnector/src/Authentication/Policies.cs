namespace MeldaRix.StorageCenter.NetworkShareConnector.Authentication
{
    public static class Policies
    {
        /// <summary>
        /// A signed-in user: by Windows sign-in or by the cookie that follows it.
        /// </summary>
        public const string Cookie = "Cookie";
    }

    /// <summary>
    /// The signed-in caller's authentication, handed to the controllers.
    /// </summary>
    public interface IAuth
    {
    }

    public class Auth : IAuth
    {
    }
}
