using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

using System.Threading.Tasks;

using IItem = MeldaRix.Api.Models.Item;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

/// <summary>
/// Attaches lock state to an item. Callers can pass already known lock info.
/// </summary>
public interface IFileLockEnumeration
{
    Task FillFileLockInfoForItem(IItem item, LockedFileInfo lockedFileInfo = null);
}
