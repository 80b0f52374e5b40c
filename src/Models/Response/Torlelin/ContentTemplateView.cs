/*
 * Reuses the content template request shape unchanged as a response type.
 */
using Newtonsoft.Json;

namespace obrono.lib.helpers.Models.Response.Torlelin
{
    public class ContentTemplateView : Request.Torlelin.ContentTemplateRequest
    {

    }
}
