/*
 * Host builder extension that adds environment variables as a configuration source and makes
 * OpenTelemetry the only logging provider. Every log record is exported both to the console and to
 * an OTLP collector over gRPC, with service name and version taken from configuration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;

namespace obrono.lib.helpers.Helpers.Extensions
{
    public static class CustomConfigureWebHostDefaults
    {
        public static IHostBuilder ConfigureCustomApplication(this IHostBuilder hostBuilder)
        {
            return hostBuilder.ConfigureAppConfiguration((hostingContext, config) =>
            {
                // Sources added later win, so an environment variable overrides the same key from
                // earlier files.
                config.AddEnvironmentVariables();
            })
            .ConfigureLogging((context, logging) =>
            {
                // Removes the default providers, so OpenTelemetry's exporters are the only log
                // output.
                logging.ClearProviders();


                logging.AddOpenTelemetry(options =>
                {
                    var serviceName = context.Configuration["Logging:ProductInformation:ProductName"] ?? "undefined";
                    var serviceVersion = context.Configuration["Program:AppVersion"] ?? "0.1.0";
                    // Missing keys fall back to "undefined", "0.1.0" and the local default OTLP
                    // gRPC port.
                    var otlpEndpoint = context.Configuration["OpenTelemetry:GrpcOtlpEndpoint"] ?? "http://localhost:4317";

                    options.IncludeScopes = true;
                    options.IncludeFormattedMessage = true;
                    options.ParseStateValues = true;

                    options.SetResourceBuilder(
                        ResourceBuilder.CreateDefault().AddService(serviceName, serviceVersion: serviceVersion));

                    options.AddConsoleExporter();

                    options.AddOtlpExporter(opt =>
                    {
                        opt.Endpoint = new Uri(otlpEndpoint);
                        opt.Protocol = OtlpExportProtocol.Grpc;
                    });
                });
            });
        }
    }
}
