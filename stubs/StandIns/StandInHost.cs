namespace StandIns;

/// <summary>
/// Builds the one app that holds every stand-in. Each part keeps its state in memory, as a
/// singleton of this app, and maps its own routes.
/// </summary>
public static class StandInHost
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<SecurityStandIn>();
        builder.Services.AddSingleton<LogApiStandIn>();
        builder.Services.AddSingleton<SearchStandIn>();
        builder.Services.AddSingleton<CloudFlareStandIn>();
        builder.Services.AddSingleton<PlatformStandIn>();
        builder.Services.AddSingleton<StoreFrontStandIn>();
        builder.Services.AddSingleton<EfiStandIn>();
        builder.Services.AddSingleton<WiseStandIn>();

        var app = builder.Build();
        app.Services.GetRequiredService<LogApiStandIn>().Map(app);
        app.Services.GetRequiredService<SecurityStandIn>().Map(app);
        app.Services.GetRequiredService<SearchStandIn>().Map(app);
        app.Services.GetRequiredService<CloudFlareStandIn>().Map(app);
        app.Services.GetRequiredService<PlatformStandIn>().Map(app);
        app.Services.GetRequiredService<StoreFrontStandIn>().Map(app);
        app.Services.GetRequiredService<EfiStandIn>().Map(app);
        app.Services.GetRequiredService<WiseStandIn>().Map(app);
        return app;
    }
}
