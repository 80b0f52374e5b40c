/*
 * Registers OpenTelemetry logging on a logging builder at most once, tagging records with service
 * name, version and deployment environment from configuration. Add first calls IsRegistered on the
 * builder's services to skip a second registration. An OTLP exporter over gRPC is attached only
 * when an endpoint resolves; otherwise logs still carry the resource attributes but nothing is
 * exported.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;

namespace obrono.lib.helpers.Helpers.Extensions;

internal static class OtelLogging
{
    /// <summary>
    /// A descriptor counts when it is an ILoggerProvider whose implementation type, instance, or
    /// factory method's declared return type is OpenTelemetryLoggerProvider; a factory declared to
    /// return ILoggerProvider does not match.
    /// </summary>
    internal static bool IsRegistered(IServiceCollection services)
        => services.Any(d =>
            d.ServiceType == typeof(ILoggerProvider) &&
            (d.ImplementationType == typeof(OpenTelemetryLoggerProvider) ||
             d.ImplementationInstance is OpenTelemetryLoggerProvider ||
             (d.ImplementationFactory is not null &&
              d.ImplementationFactory.Method.ReturnType == typeof(OpenTelemetryLoggerProvider))));

    internal static void Add(ILoggingBuilder logging, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        if (IsRegistered(logging.Services)) return;

        // Missing keys fall back to "undefined" and "0.1.0" so AddService always receives values.
        string serviceName = configuration["Logging:ProductInformation:ProductName"] ?? "undefined";
        string serviceVersion = configuration["Program:AppVersion"] ?? "0.1.0";
        var otlpEndpoint = StructuredObservabilityExtensions.ResolveOtlpEndpoint(configuration);

        logging.AddOpenTelemetry(options =>
        {
            options.IncludeScopes = true;
            options.IncludeFormattedMessage = true;
            // Parsed state values turn structured log arguments into separate attributes instead
            // of only the formatted text.
            options.ParseStateValues = true;
            options.SetResourceBuilder(
                ResourceBuilder.CreateDefault()
                    .AddService(serviceName, serviceVersion: serviceVersion)
                    .AddAttributes(new KeyValuePair<string, object>[]
                    {
                        new("deployment.environment",
                            StructuredObservabilityExtensions.NormalizeEnvironment(
                                configuration["PROGRAM:ENVIRONMENT"] ??
                                configuration["ASPNETCORE_ENVIRONMENT"] ??
                                "Development"))
                    }));

            // Returning here keeps the resource settings above but adds no exporter.
            if (otlpEndpoint is null) return;

            options.AddOtlpExporter(opt =>
            {
                opt.Endpoint = otlpEndpoint;
                opt.Protocol = OtlpExportProtocol.Grpc;
            });
        });
    }
}
