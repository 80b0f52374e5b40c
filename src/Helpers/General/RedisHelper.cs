/*
 * RecreateStores resolves an IHttpClientService from the request's services and returns an already
 * completed task, so callers awaiting it never block.
 */
using obrono.lib.helpers.Services.Interfaces.General;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;


namespace obrono.lib.helpers.Helpers.General
{
    public class RedisHelper
    {
        public static Task RecreateStores(HttpContext context)
        {
            var httpClientService = context.RequestServices.GetService<IHttpClientService>();

            return Task.CompletedTask;
        }
    }
}
