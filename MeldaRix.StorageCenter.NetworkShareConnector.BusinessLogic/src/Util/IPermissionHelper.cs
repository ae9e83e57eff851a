/*
 * Checks whether a directory grants the given file system rights.
 */
using System.IO;
using System.Security.AccessControl;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

public interface IPermissionHelper
{
    bool CheckPermissionsOnDirectory(DirectoryInfo dirInfo, FileSystemRights fileSystemRights);
}
