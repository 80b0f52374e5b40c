/*
 * Extends the editorial request with response data: a list of related editorials, a post id, a
 * post total and an optional selected flag.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace obrono.lib.helpers.Models.Response.Torlelin
{
    public class EditorialView : Request.Torlelin.EditorialRequest
    {
        public List<EditorialView> EditoriasRelacionadas { get; set; }
        public long IdPost { get; set; }
        public int TotalPosts { get; set; }
        public bool? Selecionada { get; set; }
    }
}
