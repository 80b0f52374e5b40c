/*
 * Reads HTTP request data and builds URLs for ASP.NET Core code. GetRequestDetails copies headers,
 * query, form fields and body into a RequestDetails and leaves the body rewound for later readers.
 * BuildUrl appends escaped query parameters to an endpoint. CurrentUrl and CurrentUrlEncoded
 * rebuild the current path and query without any ReturnUrl parameter.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.WebUtilities;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace obrono.lib.helpers.General {
    public class RequestHelper  {
        public static async Task<RequestDetails> GetRequestDetails( HttpContext context) {
            var request = context.Request;
            var details = new RequestDetails();
            // Buffered before the form is read, so the body can still be read below.
            request.EnableBuffering();
    
            // Capturar cabeçalhos
            foreach (var header in request.Headers) {
                // StringValues.ToString joins repeated values with commas, so each name maps to
                // one string.
                details.Headers.Add(header.Key, header.Value.ToString());
            }
    
            // Capturar parâmetros de consulta da URL (query string)
            foreach (var query in request.Query) {
                details.QueryParameters.Add(query.Key, query.Value.ToString());
            }
    
            // Capturar dados de formulário, caso sejam enviados (application/x-www-form-urlencoded ou multipart/form-data)
            if (request.HasFormContentType) {
                foreach (var formField in request.Form) {
                    details.FormData.Add(formField.Key, formField.Value.ToString());
                }
            }
    
            // Capturar o corpo da requisição (para qualquer tipo de conteúdo, como JSON, XML, etc.)
            using (var reader = new StreamReader(request.Body, Encoding.UTF8, true, 1024, leaveOpen: true)) {
                // Rewinds because reading the form above may have consumed the stream.
                request.Body.Position = 0;
                details.Body = await reader.ReadToEndAsync();
                // Rewinds again so later middleware reads from the start; leaveOpen keeps
                // disposing the reader from closing the stream.
                request.Body.Position = 0;
            }
    
            return details;    
        }
        /// <summary>
        /// Skips blank values; each separator is "?" if the URL so far has none, else "&amp;", so
        /// "/s" with {q:"a b", p:""} gives "/s?q=a%20b".
        /// </summary>
        public static string BuildUrl(string endpoint, Dictionary<string, string> parameters) {
            parameters ??= new Dictionary<string, string>();
            StringBuilder url = new StringBuilder();
            url.Append(endpoint);
            foreach (var param in parameters.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))) {
                url.Append(url.ToString().Contains("?") ? "&" : "?");
                url.Append($"{Uri.EscapeDataString(param.Key)}={Uri.EscapeDataString(param.Value)}");
            }
            return url.ToString();
        }
        public static string CurrentUrl(HttpContext context) { 
            var path = context.Request.Path;
            // ReturnUrl is dropped in any letter case, so "/login?ReturnUrl=%2Fx&lang=pt" gives
            // "/login?lang=pt".
            var query = new QueryBuilder(
                QueryHelpers.ParseQuery(context.Request.QueryString.Value)
                    .Where(q => !string.Equals(q.Key, "ReturnUrl", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(q => q.Key, q => q.Value.ToString())
            );
            return path + query.ToQueryString();
        }
            
        public static string CurrentUrlEncoded(HttpContext context) {
            var path = context.Request.Path;
            var query = new QueryBuilder(
                QueryHelpers.ParseQuery(context.Request.QueryString.Value)
                    .Where(q => !string.Equals(q.Key, "ReturnUrl", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(q => q.Key, q => q.Value.ToString())
            );
            // Encodes path and query as one value, so "/a?b=1" becomes "%2Fa%3Fb%3D1" and can
            // itself be passed as a parameter.
            return System.Net.WebUtility.UrlEncode(path + query.ToQueryString());
        }
    }
}
