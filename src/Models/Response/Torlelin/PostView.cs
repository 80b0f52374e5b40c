/*
 * Extends the post request with what a post page shows: display order, view count, previous and
 * next posts, and related products. Read-only properties split comma-separated tags, SEO tags and
 * editorial ids into arrays, and derive a YouTube id and thumbnails from UrlVideo by the same
 * rules PostRelatedView uses.
 */
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response.Torlelin.Product;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace obrono.lib.helpers.Models.Response.Torlelin;

public class PostView : PostRequest
{
    public int Ordem { get; set; }
    public int ViewsCount { get; set; }
    public PostRelatedView Anterior { get; set; }

    public PostRelatedView Proximo { get; set; }
    public string[]? ArrayTags
    {
        // Splits on commas and trims each part, so "news, sport" gives ["news", "sport"]; null
        // tags give null.
        get => Tags?.Split(',').Select(s => s.Trim()).ToArray();
    }

    public string[]? ArrayTagsSeo
    {
        get => TagsSeo?.Split(',').Select(s => s.Trim()).ToArray();
    }

    public string? YouTubeId
    {
        get
        {
            if (!string.IsNullOrEmpty(UrlVideo)
                && UrlVideo.IndexOf("youtube.com") > -1
                && UrlVideo.ToLower().IndexOf("v=") > 0)
            {
                return (UrlVideo.Split(new[] { "v=" }, StringSplitOptions.None)[1] + @"&from=torlelin").Remove(11);
            }

            return null;
        }
    }

    public string? YouTubeImgAlta
    {
        get
        {
            if (!string.IsNullOrEmpty(YouTubeId) && YouTubeId.Length == 11)
            {
                return "https://i.ytimg.com/vi/" + YouTubeId + "/maxresdefault.jpg";
            }

            return null;
        }
    }
    public string? YouTubeImgBaixa
    {
        get
        {
            if (!string.IsNullOrEmpty(YouTubeId) && YouTubeId.Length == 11)
            {
                return "https://i.ytimg.com/vi/" + YouTubeId + "/mqdefault.jpg";
            }

            return null;
        }
    }

    public long[] ArrayIdsEditoria
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(IdsEditoria))
            {
                // Each part is parsed by Convert.ToInt64, which accepts surrounding spaces, so "3,
                // 7" gives [3, 7]; an empty or non-numeric part, as in "3,,7", throws.
                return IdsEditoria?.Split(',').Select(s => Convert.ToInt64(s)).ToArray();
            }

            // Null, empty or whitespace-only ids give an empty array, never null.
            return new long[] {};
        }
    }

    public List<ProductRelatedView> ProdutosRelacionados { get; set; }
}
