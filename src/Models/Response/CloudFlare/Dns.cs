/*
 * Holds Cloudflare API reply shapes: a DNS record extending the request model with server-set
 * fields, message entries, and a generic envelope pairing a typed Result with paging info, a
 * success flag and error and message lists.
 */
using System;
using System.Collections.Generic;

namespace obrono.lib.helpers.Models.Response.CloudFlare;

public class Dns : Request.CloudFlare.Dns
{
    public string Id { get; set; }
    public bool Proxiable { get; set; }
    public bool Locked { get; set; }
    public string Zone_id { get; set; }
    public string Zone_name { get; set; }
    public DateTime Created_on { get; set; }
    public DateTime Modified_on { get; set; }
    public object Data { get; set; }
}

public class Msg
{
    public string Code { get; set; }
    public string Message { get; set; }
    public object Type { get; set; }
}

/// <summary>
/// The class constraint keeps Result a reference type.
/// </summary>
public class Response<TBody> where TBody : class
{
    public TBody Result { get; set; }

    public ResultInfo result_info { get; set; }

    public bool Success { get; set; }

    public List<Msg> Errors { get; set; }

    public List<Msg> Messages { get; set; }
}
