/*
 * Carries a content template's id, name, content, script, tags, status and timestamps, with no
 * validation attributes.
 */
using System;

namespace obrono.lib.helpers.Models.Request.Torlelin;

public class ContentTemplateRequest
{
    public long TemplateId { get; set; }

    public string Name { get; set; }

    public string Content { get; set; }
    public string Script { get; set; }

    public string Tags { get; set; }

    public string Status { get; set; }

    public DateTime UpdateTimestamp { get; set; }
    public DateTime CreateTimestamp { get; set; }
}
