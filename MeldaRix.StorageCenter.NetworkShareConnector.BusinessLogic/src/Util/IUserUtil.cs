/*
 * Gives the current user's name, which CicoService compares with lock holders.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

public interface IUserUtil
{
    string GetCurrentUserName();
}
