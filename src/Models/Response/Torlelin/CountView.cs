/*
 * Counts views for one entity by id, along with the time of its latest view.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Response.Torlelin
{
    public class CountView
    {
        public long Id { get; set; }
        public long Count { get; set; }
        public string Entity { get; set; }
        public DateTime LastView { get; set; }
    }
}
