using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using obrono.lib.helpers.Helpers.Extensions;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Helpers.Logging;
using obrono.lib.helpers.Models.Log;
using obrono.lib.helpers.Services.Repositories.General;
using obrono.lib.helpers.Tests.Support;
using OpenTelemetry.Logs;
using OpenTelemetry.Trace;
using Serilog;
using Serilog.Events;
using Serilog.Parsing;
using StandIns;
using ExecutionContext = obrono.lib.helpers.Logging.ExecutionContext;

namespace obrono.lib.helpers.Tests;

/// <summary>J1 (structured logging), J2 (Serilog pipeline to the log API) and J3 (OpenTelemetry wiring).</summary>
public class LoggingTests(StandInServer standIns) : IClassFixture<StandInServer>
{
    private static IConfiguration Configuration() => Library.Configuration(
        ("Logging:ProductInformation:ProductName", "orders"),
        ("Logging:ProductInformation:ProductVersion", "2.0.0"),
        ("OpenTelemetry:GrpcOtlpEndpoint", "http://127.0.0.1:4317"));

    private static ServiceProvider Services(CapturedLogs logs) => Library.Services(Configuration(), logs);

    private sealed class Worker(ILogService<Worker> logService) : LogBaseService<Worker>(logService)
    {
        public void Run()
        {
            using (MeasureTime("worker run"))
                LogWarning("worker warned", new { step = 1 });
        }
    }

    [Fact]
    public async Task Log_service_writes_scoped_entries_timings_and_custom_records()
    {
        var logs = new CapturedLogs();
        using var provider = Services(logs);
        var log = provider.GetRequiredService<ILogService<LoggingTests>>();

        log.LogInformation("order saved", new { orderId = 5 }, ["orders"]);
        using (log.MeasureTime("slow step", "perf")) { }
        var request = new Activity("request").Start();
        using (log.MeasureTime("traced step")) { }
        request.Stop();
        await log.LogCustomAsync(new LogResult { OperationName = "custom op", LogLevel = LogLevel.Warning, ElapsedMilliseconds = 12 });
        log.LogError(new InvalidOperationException("bad"), "failed op");
        new Worker(provider.GetRequiredService<ILogService<Worker>>()).Run();

        var saved = logs.Entries.Single(e => e.Message == "order saved");
        Assert.Equal("application", saved.Scope["EventCategory"]);
        Assert.Equal("orders", saved.Scope["ServiceName"]);
        Assert.Equal("2.0.0", saved.Scope["ServiceVersion"]);
        Assert.Equal("orders", saved.Scope["Tags"]);
        Assert.Equal("{\"orderId\":5}", saved.Scope["AdditionalData"]);

        var timing = logs.Entries.Single(e => e.Message == "slow step");
        Assert.Equal("performance", timing.Scope["EventCategory"]);
        Assert.True(timing.Scope.ContainsKey("EventDuration"));
        var traced = logs.Entries.Single(e => e.Message == "traced step");
        Assert.Equal((request.TraceId.ToString(), request.SpanId.ToString()), (traced.Scope["TraceId"], traced.Scope["SpanId"]));

        var custom = logs.Entries.Single(e => e.Message == "custom op");
        Assert.Equal(LogLevel.Warning, custom.Level);
        Assert.Equal("custom", custom.Scope["EventCategory"]);
        Assert.Equal("12", custom.Scope["EventDuration"]);

        var failed = logs.Entries.Single(e => e.Message == "Error: failed op");
        Assert.Equal("bad", failed.Exception?.Message);
        Assert.Equal("bad", failed.Scope["ErrorMessage"]);

        Assert.Contains(logs.Entries, e => e.Message == "worker warned" && e.Level == LogLevel.Warning && e.Category.EndsWith("Worker"));
        Assert.Contains(logs.Entries, e => e.Message == "worker run" && e.Scope["EventType"] == "timing");
    }

    [Fact]
    public void Additional_data_is_redacted_and_capped_before_it_reaches_the_sinks()
    {
        var logs = new CapturedLogs();
        using var provider = Services(logs);
        var log = provider.GetRequiredService<ILogService<LoggingTests>>();

        log.LogInformation("login", new
        {
            user = "ana",
            password = "hunter2",
            headers = new Dictionary<string, string> { ["Authorization"] = "Bearer abc", ["Accept"] = "json" }
        });
        log.LogInformation("big", new { text = new string('x', 10_000) });
        log.LogInformation("call", new HttpRequestMessage(HttpMethod.Get, "https://ana:hunter3@shop.test:8443/orders?page=2"));

        var login = logs.Entries.Single(e => e.Message == "login").Scope["AdditionalData"]!;
        Assert.Contains("\"user\":\"ana\"", login);
        Assert.Contains("\"Accept\":\"json\"", login);
        Assert.DoesNotContain("hunter2", login);
        Assert.DoesNotContain("Bearer abc", login);

        var big = logs.Entries.Single(e => e.Message == "big").Scope["AdditionalData"]!;
        Assert.EndsWith("...[truncated]", big);
        Assert.True(big.Length < 8_100);

        var call = logs.Entries.Single(e => e.Message == "call").Scope["AdditionalData"]!;
        Assert.Equal("{\"method\":\"GET\",\"uri\":\"https://shop.test:8443/orders?[query omitted]\"}", call);
    }

    private sealed class Node
    {
        public string? Name { get; set; }
        public Node? Parent { get; set; }
        public Node? Child { get; set; }
    }

    [Fact]
    public void Flat_dictionary_uses_dotted_and_indexed_keys()
    {
        var parent = new Node { Name = "p" };
        parent.Child = new Node { Name = "c", Parent = parent };
        var flat = HelperLogService.ToFlatDictionary(new
        {
            A = new { B = 1 }, L = new[] { "x", "y" }, N = (string?)null, Prices = new List<decimal> { 9.5m, 3m }, Ids = new[] { 1, 2 },
            Stock = new Dictionary<string, int> { ["pen"] = 4 }, Tree = parent
        });

        Assert.Equal("1", flat["A.B"]);
        Assert.Equal("y", flat["L[1]"]);
        Assert.Null(flat["N"]);
        Assert.Equal(("9.5", "3", "2"), (flat["Prices[0]"], flat["Prices[1]"], flat["Ids[1]"]));
        Assert.DoesNotContain("Prices.Count", flat.Keys);
        Assert.Equal("4", flat["Stock.pen"]);
        Assert.Equal(("p", "c", null), (flat["Tree.Name"], flat["Tree.Child.Name"], flat["Tree.Child.Child"]));
        Assert.DoesNotContain("Tree.Child.Parent.Name", flat.Keys);
    }

    [Fact]
    public void Ecs_formatter_writes_one_json_line_per_event_to_the_same_writer()
    {
        var output = new StringWriter();
        var formatter = new EcsJsonFormatter();
        foreach (var name in new[] { "ana", "bea" })
            formatter.Format(new LogEvent(DateTimeOffset.UtcNow, LogEventLevel.Information, null, new MessageTemplateParser().Parse("Hi {Name}"),
                [new LogEventProperty("Name", new ScalarValue(name))]), output);

        var lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(["Hi ana", "Hi bea"], lines.Select(line => JsonNode.Parse(line)!["message"]!.GetValue<string>()));
    }

    [Fact]
    public void Serilog_sink_posts_ecs_entries_to_the_log_api_and_flushes_them_on_dispose()
    {
        ExecutionContext.TraceIdentifier = "trace-abc";
        using (var logger = new LoggerConfiguration()
                   .Enrich.With(new TraceIdEnricher())
                   .Enrich.With(new DefaultTagsEnricher())
                   .WriteTo.Sink(new CustomSerilogSink(standIns.BaseUrl + "/orders-api"))
                   .CreateLogger())
        {
            logger.Information("Hello {Name}", "world");
            logger.ForContext("Tags", "billing").Error(new InvalidOperationException("broke"), "Failed {Count} times", 3);
        }

        var documents = standIns.Part<LogApiStandIn>().Documents.Select(d => d!.AsObject()).ToList();
        var hello = documents.Single(d => d["Name"]?.GetValue<string>() == "world");
        Assert.Equal("Hello world", hello["message"]!.GetValue<string>());
        Assert.Equal("information", hello["log.level"]!.GetValue<string>());
        Assert.Equal("logentry", hello["Tags"]!.GetValue<string>());
        Assert.Equal("trace-abc", hello["TraceId"]!.GetValue<string>());
        Assert.True(DateTime.Parse(hello["@timestamp"]!.ToString()) > DateTime.UtcNow.AddMinutes(-5));

        var failed = documents.Single(d => d["Count"]?.GetValue<int>() == 3);
        Assert.Equal("Failed 3 times", failed["message"]!.GetValue<string>());
        Assert.Equal("error", failed["log.level"]!.GetValue<string>());
        Assert.Equal("broke", failed["error"]!["message"]!.GetValue<string>());
        Assert.Equal("billing", failed["Tags"]!.GetValue<string>());
    }

    [Fact]
    public async Task Serilog_sink_dispose_waits_for_the_batch_in_flight()
    {
        var received = 0;
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        await using var slowLogApi = builder.Build();
        slowLogApi.MapPost("/internal/save", async (HttpContext context) =>
        {
            var batch = (await JsonNode.ParseAsync(context.Request.Body))!.AsArray();
            await Task.Delay(800, context.RequestAborted);
            Interlocked.Add(ref received, batch.Count);
        });
        await slowLogApi.StartAsync();

        using (var logger = new LoggerConfiguration().WriteTo.Sink(new CustomSerilogSink(slowLogApi.Urls.First())).CreateLogger())
        {
            for (var i = 0; i < 25; i++)
                logger.Information("line {Index}", i);
            // Long enough for the first 20 to be taken and sent, not for the answer to come back.
            await Task.Delay(400);
        }

        Assert.Equal(25, received);
    }

    [Fact]
    public void Structured_logging_registers_the_log_service_tracing_and_one_otel_logger()
    {
        var configuration = Configuration();
        var services = new ServiceCollection().AddSingleton(configuration);
        services.AddStructuredLoggingAndTracing(configuration);
        services.AddStructuredLoggingAndTracing(configuration);

        using var provider = services.BuildServiceProvider();
        Assert.IsType<LogService<LoggingTests>>(provider.GetRequiredService<ILogService<LoggingTests>>());
        Assert.Single(provider.GetServices<ILoggerProvider>().OfType<OpenTelemetryLoggerProvider>());
        Assert.NotNull(provider.GetService<TracerProvider>());
    }

    [Fact]
    public void Custom_application_host_logs_only_through_opentelemetry()
    {
        using var host = Host.CreateDefaultBuilder()
            .ConfigureHostConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["OpenTelemetry:GrpcOtlpEndpoint"] = "http://127.0.0.1:4317"
            }))
            .ConfigureCustomApplication()
            .Build();

        Assert.IsType<OpenTelemetryLoggerProvider>(Assert.Single(host.Services.GetServices<ILoggerProvider>()));
    }
}
