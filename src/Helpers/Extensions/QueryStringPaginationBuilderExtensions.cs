/*
 * Builds a link to another page of the current listing, keeping the request path and every query
 * parameter except pageNumber, which is replaced.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace obrono.lib.helpers.Helpers.Extensions
{
    public static class QueryStringPaginationBuilderExtensions
    {
        public static string PageUrl(this HttpContext context, int pageNumber)
        {
            var currentPath = context.Request.Path.Value;

            var queryStrings = new Dictionary<string, string>
            {
                { "pageNumber", pageNumber.ToString() }
            };

            var currentQuery = context.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());

            if (currentQuery != null)
                foreach (var item in currentQuery)
                    if (item.Key != "pageNumber")
                        queryStrings[item.Key] = item.Value;

            // For /orders?status=open&pageNumber=2 and pageNumber 3 this yields
            // /orders?pageNumber=3&status=open, with values URL-encoded.
            var queryString = QueryHelpers.AddQueryString(currentPath, queryStrings);

            return queryString;
        }
    }
}
