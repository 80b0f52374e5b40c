/*
 * Adds a history record id to the history version request shape.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace obrono.lib.helpers.Models.Response.Torlelin
{
    public class HistoryVersionView : Request.Torlelin.HistoryVersionRequest
    {
        public long HistoryId { get; set; }
    }
}
