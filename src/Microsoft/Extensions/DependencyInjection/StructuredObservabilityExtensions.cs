/*
 * Wires logging, tracing and metrics through OpenTelemetry, exporting over gRPC to an OTLP
 * endpoint. The environment name is reduced to prod or dev, and dev turns the console trace
 * exporter on, skips metrics unless asked and leaves runtime metrics off. Traces cover incoming
 * ASP.NET Core requests except the health and metrics paths, outgoing HttpClient calls and Npgsql
 * commands. All of them carry service, version, environment, machine and OS resource attributes.
 */
using obrono.lib.helpers.Helpers.Extensions;
using obrono.lib.helpers.Services.Repositories.General;
using Microsoft.Extensions.Configuration;
using Npgsql;
using OpenTelemetry.Exporter;
using OpenTelemetry.Instrumentation.AspNetCore;
using OpenTelemetry.Instrumentation.Http;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace Microsoft.Extensions.DependencyInjection;

public static class StructuredObservabilityExtensions
{
    /// <summary>
    /// Unlike the cache registration's version, this has no local case, so "local" becomes "dev".
    /// The switch is case-sensitive, so the caller lower-cases first.
    /// </summary>
    internal static string NormalizeEnvironment(string environment)
    {
        if (!string.IsNullOrWhiteSpace(environment))
        {
            environment = environment switch
            {
                "prod" or "production" => "prod",
                "dev" or "development" => "dev",
                _ => "dev"
            };
        }

        return environment?.ToLower() ?? "dev";
    }

    /// <summary>
    /// The OTLP endpoint for log records: "OpenTelemetry:GrpcOtlpEndpoint" when it is an absolute
    /// URI, else null, and then no log record is exported.
    /// </summary>
    internal static Uri? ResolveOtlpEndpoint(IConfiguration configuration)
        => Uri.TryCreate(configuration["OpenTelemetry:GrpcOtlpEndpoint"], UriKind.Absolute, out var endpoint) ? endpoint : null;

    public static IServiceCollection AddStructuredLoggingAndTracing(this IServiceCollection services, IConfiguration configuration)
    {
        // Registered as an open generic, so ILogService<T> resolves to LogService<T> for any T.
        services.AddSingleton(typeof(ILogService<>), typeof(LogService<>));
        services.AddLogging(logging => OtelLogging.Add(logging, configuration));

        var serviceName = configuration["Logging:ProductInformation:ProductName"] ?? "undefined";
        var serviceVersion = configuration["Program:AppVersion"] ?? "0.1.0";
        // Falls back to the local collector port when unset. A value that is not an absolute URI
        // makes new Uri throw when the exporter options are applied.
        var otlpEndpoint = configuration["OpenTelemetry:GrpcOtlpEndpoint"] ?? "http://localhost:4317";
        var envRaw = configuration["PROGRAM:ENVIRONMENT"] ?? configuration["ASPNETCORE_ENVIRONMENT"] ?? "Development";
        // With nothing configured, the raw value "Development" becomes "dev", so an unconfigured
        // app runs with dev defaults.
        var shortEnvironment = NormalizeEnvironment(envRaw.ToLowerInvariant());

        var isDev = shortEnvironment is "dev" or "development";
        var enableMetricsInDev = configuration.GetValue("OpenTelemetry:EnableMetricsInDev", false);
        var enableConsoleExporter = configuration.GetValue("OpenTelemetry:EnableConsoleExporter", isDev);

        services
            .AddOpenTelemetry()
            .ConfigureResource(rb => rb
                .AddService(serviceName, serviceVersion: serviceVersion)
                .AddTelemetrySdk()
                .AddAttributes(new[]
                {
                    new KeyValuePair<string,object>("deployment.environment", shortEnvironment),
                    new KeyValuePair<string,object>("machine.name", Environment.MachineName),
                    new KeyValuePair<string,object>("os.type", System.Runtime.InteropServices.RuntimeInformation.OSDescription)
                }))
            .WithTracing(tracing =>
            {
                // Besides the instrumentation libraries, only an ActivitySource named after the
                // product plus ".App", such as "Orders.App", is recorded.
                tracing.AddSource(serviceName + ".App");

                tracing.AddAspNetCoreInstrumentation(opt =>
                    {
                        // Returning false drops the request from tracing. The prefix match is
                        // case-insensitive, so /Health and /healthz are dropped as well.
                        opt.Filter = ctx =>
                        {
                            var path = ctx.Request.Path.Value ?? string.Empty;
                            if (path.StartsWith("/health", StringComparison.OrdinalIgnoreCase)) return false;
                            if (path.StartsWith("/metrics", StringComparison.OrdinalIgnoreCase)) return false;
                            return true;
                        };
                        opt.RecordException = true;
                    })
                    .AddHttpClientInstrumentation(opt =>
                    {
                        opt.RecordException = true;
                        // Returns true for every request, so every outgoing HttpClient call is
                        // traced.
                        opt.FilterHttpRequestMessage = req =>
                        {
                            return true;
                        };
                    })
                    .AddNpgsql();

                if (enableConsoleExporter)
                {
                    tracing.AddConsoleExporter();
                }

                tracing.AddOtlpExporter(opt =>
                {
                    opt.Endpoint = new Uri(otlpEndpoint);
                    opt.Protocol = OtlpExportProtocol.Grpc;
                    // Buffers up to 2048 spans and sends them every 5 s in batches of at most 512,
                    // allowing 10 s per export; spans that arrive while the queue is full are
                    // dropped.
                    opt.BatchExportProcessorOptions = new()
                    {
                        MaxQueueSize = 2048,
                        ScheduledDelayMilliseconds = 5000,
                        ExporterTimeoutMilliseconds = 10_000,
                        MaxExportBatchSize = 512
                    };
                });
            })
            .WithMetrics(metrics =>
            {
                // Returning early leaves the meter provider with no instruments or exporter, so
                // dev sends no metrics unless OpenTelemetry:EnableMetricsInDev is true.
                if (isDev && !enableMetricsInDev)
                {
                    return;
                }

                metrics.AddAspNetCoreInstrumentation();
                metrics.AddHttpClientInstrumentation();

                // Runtime metrics default to on outside dev and off in dev.
                if (configuration.GetValue("OpenTelemetry:EnableRuntimeMetrics", defaultValue: !isDev))
                {
                    metrics.AddRuntimeInstrumentation();
                }

                metrics.AddOtlpExporter(exporterOptions =>
                {
                    exporterOptions.Endpoint = new Uri(otlpEndpoint);
                    exporterOptions.Protocol = OtlpExportProtocol.Grpc;
                });
            });
        
        return services;
    }
}
