using obrono.lib.helpers.Models.Log;
using obrono.lib.helpers.Services.Interfaces.Torlelin.General;
using obrono.lib.helpers.Services.Repositories.Torlelin.General;
using obrono.lib.helpers.Tests.Support;
using StandIns;

namespace obrono.lib.helpers.Tests;

/// <summary>J29: access analytics over PostgreSQL; J30: log documents to the log API stand-in.</summary>
public class AnalyticsTests(StandInServer standIns) : IClassFixture<StandInServer>
{
    /// <summary>
    /// Query results come back as objects that are read as dictionaries from column name to value.
    /// </summary>
    private static IDictionary<string, object> Row(object row) => (IDictionary<string, object>)row;

    [Fact]
    public async Task J29_metrics_count_one_stores_accesses_within_the_window()
    {
        // A random store id keeps this run's rows apart from others in the same database. The row
        // for other (store + 1) must never be counted. The post reuses the store's number so its
        // id is just as unlikely to collide.
        long store = Random.Shared.NextInt64(1_000, 1_000_000_000), other = store + 1, post = store;
        foreach (var schema in new[] { "dbo.sql", "analytics.sql" })
            await Library.LoadSchema(schema);
        await Library.PostgresScalar($"INSERT INTO dbo.post (idpost, titulo) VALUES ({post}, 'Opening night')");
        await Library.PostgresScalar($@"INSERT INTO analytics.vlogacesso
            (idloja, data, elapsedtimeinmiliseconds, area, controller, ""action"", httpstatuscode, browser, mobile, contenttype, usuariologado, iphost, ambiente, idpost, url) VALUES
            ({store}, now() - interval '1 hour', 100, 'Site', 'Post', 'Show', 200, 'Firefox', true, 'text/html', 'ana', '10.0.0.1', 'prd', {post}, 'https://shop.test/post/1?ref=x'),
            ({store}, now() - interval '1 hour', 300, 'Site', 'Post', 'Show', 200, 'Chrome', false, 'text/html', null, '10.0.0.2', 'prd', {post}, 'https://shop.test/post/1/'),
            ({store}, now() - interval '25 hours', 200, 'Site', 'Home', 'Index', 404, 'Chrome', false, 'text/html', null, '10.0.0.2', 'prd', 0, 'https://shop.test/robots.txt'),
            ({store}, now() - interval '49 hours', 400, 'Site', 'Home', 'Index', 500, 'Chrome', true, 'application/json', null, '10.0.0.1', 'hml', 0, 'https://shop.test/'),
            ({store}, now() - interval '100 hours', 900, 'Site', 'Home', 'Index', 200, 'Chrome', true, 'text/html', null, '10.0.0.1', 'prd', 0, 'https://shop.test/'),
            ({other}, now() - interval '1 hour', 50, 'Site', 'Home', 'Index', 200, 'Chrome', true, 'text/html', null, '10.0.0.9', 'prd', 0, 'https://other.test/')");
        var configuration = Library.Configuration(("Program:PostgresqlConnection", Library.Postgres));
        var analytics = Library.Services(configuration, wire: s => s.AddTransient<IAnalyticsService, AnalyticsService>())
            .GetRequiredService<IAnalyticsService>();

        // Within 72 hours the rows at 1, 1, 25 and 49 hours count, giving 4. The 100-hour row and
        // the other store's row do not.
        Assert.Equal(4, await analytics.GetTotalAccessesAsync(store, 72));
        // With no window given, only the two 1-hour rows count, so the default window excludes the
        // 25-hour row.
        Assert.Equal(2, await analytics.GetTotalAccessesAsync(store));
        // Day groups, oldest first: the 49-hour row (1), the 25-hour row (1), then the two 1-hour
        // rows (2).
        Assert.Equal([1L, 1L, 2L], (await analytics.GetAccessesByDayAsync(store, 72)).Select(r => (long)Row(r)["total_accesses"]));
        // (100 + 300 + 200 + 400) / 4 = 250 ms.
        Assert.Equal(250d, await analytics.GetAverageResponseTimeAsync(store, 72));
        // The 404 and the 500 are the errors in the window. The 100-hour row's 200 is out of the
        // window anyway.
        Assert.Equal(2, await analytics.GetTotalHttpErrorsAsync(store, 72));
        // Only the first row has a logged user ("ana").
        Assert.Equal(1, await analytics.GetTotalLoggedAccessesAsync(store, 72));
        // Mobile: the 1-hour Firefox row and the 49-hour row. Desktop: the 1-hour Chrome row and
        // the 25-hour row.
        var mobile = (await analytics.GetMobileVsDesktopAccessesAsync(store, 72)).ToDictionary(r => Row(r)["mobile"], r => Row(r)["total_accesses"]);
        Assert.Equal(2L, mobile[true]);
        Assert.Equal(2L, mobile[false]);
        // Chrome in the window: the 1-hour, 25-hour and 49-hour rows, so 3.
        Assert.Equal(3L, Row(Assert.Single(await analytics.GetAccessesByBrowserAsync(store, 72), r => (string)Row(r)["browser"] == "Chrome"))["total_accesses"]);
        Assert.Equal(4L, Row(Assert.Single(await analytics.GetAccessesByStoreAsync(store, 72)))["total_accesses"]);

        // Only the two rows with idpost = post name a seeded post, so one post is listed with 2
        // views.
        var top = Row(Assert.Single(await analytics.GetPostsMostViewed(store, 72)));
        Assert.Equal(("Opening night", $"/{post}", 2L), ((string)top["title"], (string)top["idpost"], (long)top["total_views"]));
        var urls = (await analytics.GetUrlMostViewed(store, 72)).Select(r => ((string)Row(r)["url"], (long)Row(r)["count"])).ToList();
        Assert.Equal([("https://shop.test/post/1", 2L), ("https://shop.test", 1L)], urls);
        // A term that matches no URL gives an empty list rather than an error.
        Assert.Empty(await analytics.GetUrlMostViewed(store, 72, term: "missing"));
    }

    [Fact]
    public async Task J30_a_log_document_reaches_the_log_api()
    {
        var configuration = Library.Configuration(("Program:LogApiBaseUrl", standIns.BaseUrl + "/analytics-log/"));
        var service = Library.Services(configuration, wire: s => s.AddTransient<IElasticSearchLogAnalyticsService, ElasticSearchLogAnalyticsService>())
            .GetRequiredService<IElasticSearchLogAnalyticsService>();

        await service.CreateDocument(new LogResult { OperationName = "page view", Tags = ["analytics"], ElapsedMilliseconds = 12 });

        var document = Assert.Single(standIns.Part<LogApiStandIn>().Documents, d => d?["operationName"]?.GetValue<string>() == "page view")!;
        Assert.Equal("analytics", document["tags"]![0]!.GetValue<string>());
        Assert.Equal(12, document["elapsedMilliseconds"]!.GetValue<double>());
    }
}
