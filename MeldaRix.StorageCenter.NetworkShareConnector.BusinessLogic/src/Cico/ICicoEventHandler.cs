using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

using System;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

/// <summary>
/// Publishes lock lifecycle events for a file path. Only create carries lock details.
/// </summary>
public interface ICicoEventHandler
{
    Task FileLockCreateEvent(string path, LockedFileInfo lockedFileInfo, Uri requestUri);
    Task FileLockDeleteEvent(string path, Uri requestUri);
    Task FileLockDiscardEvent(string path, Uri requestUri);
    /// <summary>
    /// The checksum and size of the file at path, logged under traceId.
    /// </summary>
    Task<CheckedOutFileHash> RetrieveHashForCheckedOutFile(string traceId, string path);
}
