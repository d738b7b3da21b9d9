/*
 * Generic payload that pairs an item with whether it was added, updated or deleted.
 */
namespace Bralarel.App.Models;

#pragma warning disable CA2211

internal enum ItemEventType
{
    Add,
    Update,
    Delete
}

internal class ItemEventMessage<TItem>(TItem item, ItemEventType eventType)
{
    public TItem Item { get; set; } = item;
    public ItemEventType EventType { get; set; } = eventType;
}
