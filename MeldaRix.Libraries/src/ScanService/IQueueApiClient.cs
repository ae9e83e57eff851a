/*
 * Contract for reading a queue and its items, deleting an item by id and locking an item, with the
 * lock result reported as a bool.
 */
namespace MeldaRix.Libraries.ScanService;

public interface IQueueApiClient
{
    Queue GetQueue();

    IEnumerable<QueueItem> GetQueueItems();

    QueueItem GetQueueItem(string itemId);

    void DeleteQueueItem(string itemId);

    bool LockQueueItem(QueueItem item);
}
