/*
 * Computes the base URL of another API by name. It chooses an in-cluster Kubernetes service
 * address when that is enabled or detected, and otherwise fills a configurable template.
 */
using Microsoft.Extensions.Configuration;

namespace obrono.lib.helpers.Helpers.General
{
    public static class UrlBaseApiHelper
    {
        public static string GetBaseApiUrl(IConfiguration configuration, string apiName)
        {
            var env = configuration?["Program:ShortEnvironmentName"];
            var ns = configuration?["Program:NamespaceApis"];

            if (UseInternalServiceUrl(configuration))
            {
                return $"http://{apiName}-{env}-service.{ns}.svc.cluster.local";
            }

            var template = configuration?["Program:ApiUrlTemplate"];

            if (string.IsNullOrWhiteSpace(template))
            {
                template = "http://{api}-{env}.{ns}.{domain}";
            }

            // A missing configuration value removes its placeholder, since string.Replace with a
            // null replacement deletes the match; a trailing slash from the template is cut.
            return template
                .Replace("{api}", apiName)
                .Replace("{env}", env)
                .Replace("{ns}", ns)
                .Replace("{domain}", configuration?["Program:MainDomainApis"])
                .TrimEnd('/');
        }

        private static bool UseInternalServiceUrl(IConfiguration configuration)
        {
            // An explicit true/false setting wins; a missing or unparsable value falls back to
            // detecting the KUBERNETES_SERVICE_HOST variable.
            if (bool.TryParse(configuration?["Program:UseInternalServiceUrl"], out var useInternalServiceUrl))
            {
                return useInternalServiceUrl;
            }

            return IsRunningInKubernetes(configuration);
        }

        private static bool IsRunningInKubernetes(IConfiguration? configuration)
        {
            var kubernetesHost = configuration?["KUBERNETES_SERVICE_HOST"]
                ?? Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST");

            return !string.IsNullOrWhiteSpace(kubernetesHost);
        }
    }
}
