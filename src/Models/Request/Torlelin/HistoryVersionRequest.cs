/*
 * Records an item's id and type, its old data as an untyped object, the time, and user and store
 * ids.
 */
using System;

namespace obrono.lib.helpers.Models.Request.Torlelin;
public class HistoryVersionRequest
{
    public long ItemId { get; set; }
    public string ItemType { get; set; }
    public object ItemOldJsonData { get; set; }
    public DateTime CreateTimestamp { get; set; }
    public long UserId { get; set; }
    public long StoreId { get; set; }
}
