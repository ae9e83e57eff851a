/*
 * A lock's holder, expiry and file path. CicoService matches UserName and relocks by UserId.
 */
using System;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

public class LockedFileInfo
{
    public string UserId { get; set; }
    public string UserName { get; set; }
    public DateTime ExpirationDate { get; set; }
    public string FilePath { get; set; }
}
