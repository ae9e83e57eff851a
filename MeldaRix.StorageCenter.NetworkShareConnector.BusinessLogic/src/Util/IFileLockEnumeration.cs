/*
 * Fills lock fields on an API item. CicoEventHandler passes the lock it already has and runs the
 * call through ExecuteSync.
 */
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

using System.Threading.Tasks;

using Item = MeldaRix.Api.Models.Item;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

public interface IFileLockEnumeration
{
    Task FillFileLockInfoForItem(Item item, LockedFileInfo lockedFileInfo = null);
}
