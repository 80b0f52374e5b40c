/*
 * Tests the platform content services (content blocks, templates, pages, editorials, posts, home
 * editions and version history) through a DI provider wired to the StandInServer platform, and
 * checks editorial blocks in PostgreSQL too. Each test gets a random store id, so store-scoped
 * counts such as "two items" stay exact across tests and runs. The services log in to the platform
 * and reuse a cached token. StandInServer.ForgetToken clears that cache statically, so the tests
 * that clear it also leave it cleared for the rest. The last tests cover the failure paths: no
 * token, a success with no body, and 4xx and 5xx answers, where each service has its own way of
 * reporting.
 */
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using obrono.lib.helpers.Models.Response.Torlelin.HomeEdition;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Content;
using obrono.lib.helpers.Services.Interfaces.Torlelin.General;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Store;
using obrono.lib.helpers.Services.Repositories.Torlelin.Content;
using obrono.lib.helpers.Services.Repositories.Torlelin.General;
using obrono.lib.helpers.Services.Repositories.Torlelin.Store;
using obrono.lib.helpers.Tests.Support;

namespace obrono.lib.helpers.Tests;

/// <summary>J22-J28: the content services against the platform stand-in (J27's blocks also against PostgreSQL).</summary>
[Collection(PlatformCollection.Name)]
public class ContentTests(StandInServer standIns, EchoServer echo) : IClassFixture<EchoServer>
{
    /// <summary>
    /// Used to check that a time stamp saved with "Asia/Tokyo" equals the stored UTC value shifted
    /// by that zone.
    /// </summary>
    private static readonly TimeZoneInfo Tokyo = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo");
    /// <summary>
    /// xUnit makes a new instance per test, so each test draws its own store id from 1,000 up to
    /// 999,999,999 (the upper bound is exclusive).
    /// </summary>
    private readonly long _store = Random.Shared.NextInt64(1_000, 1_000_000_000);

    /// <summary>
    /// The default master token lets the platform login succeed, and the no-token test passes
    /// another one. Each call returns a new provider with the services under test added as
    /// transients.
    /// </summary>
    private ServiceProvider Platform(string masterToken = StandInServer.MasterToken)
        => standIns.Platform(masterToken, services => services
            .AddTransient<IHistoryVersionService, HistoryVersionService>()
            .AddTransient<IContentService, ContentService>()
            .AddTransient<IContentTemplateService, ContentTemplateService>()
            .AddTransient<IPageService, PageService>()
            .AddTransient<IEditorialService, EditorialService>()
            .AddTransient<IPostService, PostService>()
            .AddTransient<IHomeEditionService, HomeEditionService>());

    [Fact]
    public async Task J22_content_blocks_are_created_read_listed_paged_updated_and_deleted()
    {
        var content = Platform().GetRequiredService<IContentService>();

        // The first save passes a zone id, so its CreateTimestamp comes back in Tokyo time, while
        // GetByIdAsync returns UTC. The second save has no zone and no Html; it only brings the
        // store's count to 2.
        var saved = await content.SaveAsync(new ContentRequest { IdLoja = _store, Nome = "Banner top", Html = "<b>hi</b>" }, "Asia/Tokyo");
        await content.SaveAsync(new ContentRequest { IdLoja = _store, Nome = "Footer" });
        var read = await content.GetByIdAsync(_store, saved.IdConteudo);
        Assert.Equal(("Banner top", "<b>hi</b>"), (read.Nome, read.Html));
        // Example: a stored 00:00 UTC must equal a saved value of 09:00 in Tokyo (UTC+9).
        Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(read.CreateTimestamp, Tokyo), saved.CreateTimestamp);

        Assert.Equal(2, (await content.GetListAsync(_store)).Count);
        // The keyword "banner" is expected to find "Banner top" despite the case and skip
        // "Footer", giving exactly one item.
        var page = await content.GetPaginatedByStoreId(_store, keyword: "banner");
        Assert.Equal((1, saved.IdConteudo), (page.TotalItems, page.Items[0].IdConteudo));

        read.Html = "<b>bye</b>";
        // The object read back already has its IdConteudo, so saving it updates in place and keeps
        // the same id.
        Assert.Equal(saved.IdConteudo, (await content.SaveAsync(read)).IdConteudo);
        Assert.Equal("<b>bye</b>", (await content.GetByIdAsync(_store, saved.IdConteudo)).Html);

        Assert.True(await content.DeleteAsync(_store, saved.IdConteudo));
        // Reading a deleted block gives null rather than an exception.
        Assert.Null(await content.GetByIdAsync(_store, saved.IdConteudo));
    }

    [Fact]
    public async Task J23_content_templates_are_created_read_listed_paged_updated_and_deleted()
    {
        var templates = Platform().GetRequiredService<IContentTemplateService>();
        // Templates are not scoped by store, so the name carries the store id to stay unique. For
        // the same reason the listing checks use Contains and >= 1 instead of exact counts.
        var name = "card-" + _store;

        var created = await templates.CreateAsync(new ContentTemplateRequest { Name = name, Content = "<div>{{title}}</div>" });
        Assert.Equal(name, (await templates.GetByIdAsync(created.TemplateId)).Name);
        Assert.Contains(await templates.GetAllAsync(), t => t.TemplateId == created.TemplateId);
        Assert.True((await templates.GetPagedAsync(pageSize: 100)).TotalItems >= 1);

        created.Content = "<p>{{title}}</p>";
        Assert.Equal("<p>{{title}}</p>", (await templates.UpdateAsync(created)).Content);
        // Delete returns an envelope with Status 200. A later read of the deleted template is
        // expected to throw HttpRequestException, unlike content and pages, which give null.
        Assert.Equal(200, (await templates.DeleteAsync(created.TemplateId)).Status);
        await Assert.ThrowsAsync<HttpRequestException>(() => templates.GetByIdAsync(created.TemplateId));
    }

    [Fact]
    public async Task J24_pages_are_saved_read_by_id_name_and_slug_listed_paged_given_seo_variants_and_deleted()
    {
        var pages = Platform().GetRequiredService<IPageService>();

        // Only the first page gets a Template. The second one exists so the listing counts 2 and
        // the "contact" search has a single hit.
        var saved = await pages.SaveAsync(new PageView { IdLoja = _store, Nome = "About", UrlSeo = "about-us", Template = "plain" });
        await pages.SaveAsync(new PageView { IdLoja = _store, Nome = "Contact", UrlSeo = "contact" });
        Assert.Equal("about-us", (await pages.ByIdAsync(_store, saved.IdPagina)).UrlSeo);
        Assert.Equal(saved.IdPagina, (await pages.ByNameAsync(_store, "About")).IdPagina);
        Assert.Equal(saved.IdPagina, (await pages.ByUrlSeoAsync(_store, "about-us")).IdPagina);
        Assert.Equal(2, (await pages.ListAsync(_store, null)).Count);
        Assert.Equal("Contact", Assert.Single((await pages.GetPaginatedByStoreIdAsync(_store, "contact")).Items).Nome);

        // SEO variants are saved as a list against the original page. The read-back links each
        // variant to that page id and to the store.
        await pages.SaveSeoAsync(_store, saved.IdPagina, [new PageSeoRequest { Title = "About, in English", UrlSeo = "en/about" }]);
        var variant = Assert.Single(await pages.GetPageSeoAsync(_store, saved.IdPagina));
        Assert.Equal(("en/about", saved.IdPagina, _store), (variant.UrlSeo, variant.PageIdOriginal, variant.StoreId));

        Assert.True(await pages.DeleteAsync(_store, saved.IdPagina));
        Assert.Null(await pages.ByIdAsync(_store, saved.IdPagina));
    }

    [Fact]
    public async Task J25_editorials_are_created_read_listed_paged_updated_and_nested_in_the_tree()
    {
        var editorials = Platform().GetRequiredService<IEditorialService>();

        var news = await editorials.CreateEditorialAsync(_store, new EditorialRequest { Nome = "News", Ativa = true, UrlSeo = "news" });
        // Sport names News as its parent, so the flat listing and the paging count both editorials
        // while the tree below has a single root.
        var sport = await editorials.CreateEditorialAsync(_store, new EditorialRequest { Nome = "Sport", IdEditoriaPai = news.IdEditoria });
        Assert.Equal("News", (await editorials.GetEditorialByIdAsync(_store, news.IdEditoria)).Nome);
        Assert.Equal(2, (await editorials.GetAllEditorialsAsync(_store)).Count);
        Assert.Equal(2, (await editorials.GetEditorialsPagedAsync(_store)).TotalItems);

        sport.Nome = "Sports";
        Assert.Equal("Sports", (await editorials.UpdateEditorialAsync(_store, sport.IdEditoria, sport)).Nome);

        // The nested child must show the updated name "Sports", so the tree is built from current
        // data and the update above has to come first.
        var root = Assert.Single(await editorials.GetEditorialTreeAsync(_store));
        Assert.Equal(("News", "Sports"), (root.Nome, Assert.Single(root.EditoriasRelacionadas).Nome));
    }

    [Fact]
    public async Task J26_posts_are_created_read_listed_with_their_own_publication_date_in_the_time_zone_updated_and_deleted()
    {
        var posts = Platform().GetRequiredService<IPostService>();
        // 15:00 UTC on 1 December is 00:00 on 2 December in Tokyo, which is the value the
        // zone-aware reads below expect. The second post is one day later.
        var published = new DateTime(2026, 12, 1, 15, 0, 0, DateTimeKind.Utc);

        var created = await posts.CreatePostAsync(_store, new PostRequest { Titulo = "Opening day", UrlSeo = "opening-day", UrlVideo = "https://video.test/1", DataPublicacao = published, Status = "draft" });
        await posts.CreatePostAsync(_store, new PostRequest { Titulo = "Second", UrlSeo = "second", DataPublicacao = published.AddDays(1) });

        var read = await posts.GetById(_store, created.IdPost, timeZoneId: "Asia/Tokyo");
        Assert.Equal(new DateTime(2026, 12, 2, 0, 0, 0), read.DataPublicacao);
        Assert.Equal(created.IdPost, (await posts.GetByUrlSeo(_store, "opening-day")).IdPost);
        Assert.Equal(created.IdPost, (await posts.GetByUrlVideo(_store, "https://video.test/1")).IdPost);

        var page = await posts.GetPostsPaginatedAsync(_store, keyword: "opening", timeZoneId: "Asia/Tokyo");
        Assert.Equal(new DateTime(2026, 12, 2, 0, 0, 0), Assert.Single(page.Items).DataPublicacao);
        Assert.Equal(2, (await posts.ListAsync(_store)).Count);
        // With a zone id, the second post's 15:00 UTC on 2 December comes back as 00:00 on 3
        // December. Without one (next line), the same post keeps its UTC value.
        Assert.Contains(await posts.GetMostVisitedPosts(_store, timeZoneId: "Asia/Tokyo"), p => p.DataPublicacao == new DateTime(2026, 12, 3, 0, 0, 0));
        Assert.Contains(await posts.GetMostVisitedPosts(_store), p => p.DataPublicacao == published.AddDays(1));
        // top limits the result, and with a limit of 1 the test expects the first post created.
        Assert.Equal("Opening day", Assert.Single(await posts.GetMostVisitedPosts(_store, top: 1)).Titulo);

        created.Titulo = "Opening night";
        Assert.Equal("Opening night", (await posts.UpdatePostAsync(_store, created.IdPost, created)).Titulo);
        Assert.True(await posts.UpdatePostStatusAsync(_store, created.IdPost, "published"));
        // UpdatePostUrlSeoAsync returns the slug it stored, and the following reads confirm both
        // the status and the slug changes.
        Assert.Equal("opening-night", await posts.UpdatePostUrlSeoAsync(_store, created.IdPost, "opening-night"));
        Assert.Equal(("published", "opening-night"), ((await posts.GetById(_store, created.IdPost)).Status, (await posts.GetById(_store, created.IdPost)).UrlSeo));
        // Only StandInServer.ImportKey is accepted for the store, and any other string gives
        // false.
        Assert.True(await posts.CheckImportKey(_store, StandInServer.ImportKey));
        Assert.False(await posts.CheckImportKey(_store, "other-key"));

        Assert.True(await posts.DeleteById(_store, created.IdPost));
        Assert.Null(await posts.GetById(_store, created.IdPost));
    }

    [Fact]
    public async Task J27_home_editions_come_from_the_platform_and_editorial_blocks_are_kept_in_postgresql()
    {
        var provider = Platform();
        var home = provider.GetRequiredService<IHomeEditionService>();
        // Home editions live on the platform, but editorial blocks and sections are written to
        // PostgreSQL. So the schema is loaded first and an editoria row is inserted, using the
        // store id both as its id and as its store, for the section save below to update.
        await Library.LoadSchema("dbo.sql");
        await Library.PostgresScalar($"INSERT INTO dbo.editoria (ideditoria, idloja) VALUES ({_store}, {_store})");

        var created = await home.CreateAsync(new EdicaoHomeView { IdLoja = _store, IdLocal = 1, Partial = "_Banner", Nome = "Top", Ativo = true });
        Assert.Equal("Top", created.Nome);
        created.Nome = "Top banner";
        Assert.Equal("Top banner", (await home.UpdateAsync(created)).Nome);
        Assert.Equal("Top banner", Assert.Single(await home.GetListByStoreIdAsync(_store)).Nome);
        Assert.Single(await home.GetByIdAsync(_store, 1));
        Assert.Contains(await home.GetAllAsync(), h => h.IdLoja == _store);

        // The first save returns the block with its new IdBloco. Saving it again with that id
        // renames it instead of adding a second block.
        var block = await home.SaveBlockEditorialAsync(new EditorialContentBlockView { IdLoja = _store, Nome = "Highlights", Layout = "grid", Post = [new() { IdPost = 7, Ordem = 1 }] });
        block.Nome = "Top stories";
        await home.SaveBlockEditorialAsync(block);
        // The `is var b` pattern binds the single block so three fields can be compared at once.
        // Its id must still be the one from the first save.
        Assert.Equal((block.IdBloco, "Top stories", "grid"), Assert.Single(await home.GetBlocksByStoreIdAsync(_store)) is var b ? (b.IdBloco, b.Nome, b.Layout) : default);
        // IdEditoria points at the row inserted above, and the save writes LayoutHome into it.
        var section = await home.SaveContentEditorialAsync(new HomeEditionEditorialContentView { IdEditoria = _store, IdLoja = _store, LayoutHome = "list", Post = [new() { IdPost = 9, Ordem = 2 }] });
        // The block had one post, so one link row is expected. count(*) comes back as a long,
        // hence 1L.
        Assert.Equal(1L, await Library.PostgresScalar($"SELECT count(*) FROM dbo.blococonteudoeditorialpost WHERE idbloco = {block.IdBloco}"));
        Assert.Equal("list", await Library.PostgresScalar($"SELECT layouthome FROM dbo.editoria WHERE ideditoria = {section.IdEditoria}"));

        // The platform serves the blocks and sections it holds.
        var http = provider.GetRequiredService<IHttpClientService>();
        // Blocks and sections that exist only on the platform are created with direct POSTs. These
        // carry a bearer token from GetKoToken, using the same configuration and HTTP client as
        // the services.
        var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer " + await GetKoToken.GetAsync(provider.GetRequiredService<IConfiguration>(), http) };
        var api = standIns.BaseUrl + "/api-home-edition";
        // Ok! assumes the POST succeeded. Its Body holds the id the platform assigned, which the
        // service then reads back.
        var posted = await http.PostRequest<object, ApiResponse<EditorialContentBlockView>, object>($"{api}/block-editorial/{_store}", new { nome = "Served" }, headers);
        var postedSection = await http.PostRequest<object, ApiResponse<HomeEditionEditorialContentView>, object>($"{api}/content-editorial/{_store}", new { cor = "red" }, headers);
        Assert.Equal("Served", (await home.GetBlockEditorialAsync(_store, posted.Ok!.Body.IdBloco)).Nome);
        Assert.Equal("red", (await home.GetContentEditorialAsync(_store, postedSection.Ok!.Body.IdEditoria)).Cor);
    }

    [Fact]
    public async Task J28_versions_are_saved_and_read_back_per_item_also_when_content_is_saved()
    {
        var provider = Platform();
        var history = provider.GetRequiredService<IHistoryVersionService>();

        // Stores an old JSON copy of item 42, type "PAGE", for user 3. The returned history id is
        // expected to be positive.
        var id = await history.SaveAsync(_store, 3, "PAGE", 42, new { Nome = "Before" });
        Assert.True(id > 0);
        var version = Assert.Single(await history.GetAsync(_store, "PAGE", 42));
        // The old data is compared as serialised text, so property names and their order matter.
        Assert.Equal((id, 3L, "{\"Nome\":\"Before\"}"), (version.HistoryId, version.UserId, version.ItemOldJsonData.ToString()));
        Assert.Empty(await history.GetAsync(_store, "PAGE", 43));

        var saved = await provider.GetRequiredService<IContentService>().SaveAsync(new ContentRequest { IdLoja = _store, Nome = "Versioned" });
        // The version written by a content save may show up only later, so the test polls up to 50
        // times at 100 ms (about 5 seconds) before expecting exactly one.
        for (var i = 0; i < 50 && (await history.GetAsync(_store, "CONTENT", saved.IdConteudo)).Count == 0; i++)
            await Task.Delay(100);
        Assert.Single(await history.GetAsync(_store, "CONTENT", saved.IdConteudo));
    }

    [Fact]
    public async Task Without_a_token_the_services_throw_before_calling_the_platform()
    {
        // No token is cached and the login is refused.
        StandInServer.ForgetToken();
        // With the cache cleared and this token refused at login, the services have no token at
        // all.
        var provider = Platform("not-the-master-token");

        // The test expects the services to throw "Not authenticated" before making the platform
        // call.
        Assert.Equal("Not authenticated", (await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetRequiredService<IContentService>().GetListAsync(_store))).Message);
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetRequiredService<IPostService>().GetById(_store, 1));
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetRequiredService<IHomeEditionService>().GetAllAsync());
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetRequiredService<IHistoryVersionService>().GetAsync(_store, "PAGE", 1));
    }

    [Fact]
    public async Task A_success_without_a_body_gives_null_or_an_empty_store()
    {
        // The login token of the bodiless platform is forgotten again afterwards, for the other tests.
        StandInServer.ForgetToken();
        // The finally clears the token even if an assertion fails, so later tests do not reuse a
        // token obtained from the bodiless address.
        try
        {
            // The last argument points the platform at the echo server's bodiless path, which
            // answers success with an empty body.
            var provider = standIns.Platform("any", services => services
                .AddTransient<IHistoryVersionService, HistoryVersionService>()
                .AddTransient<IContentService, ContentService>()
                .AddTransient<IPostService, PostService>()
                .AddTransient<IStoreService, StoreService>(), echo.BaseUrl + "/bodiless");

            Assert.Null(await provider.GetRequiredService<IContentService>().GetByIdAsync(_store, 1));
            Assert.Null(await provider.GetRequiredService<IPostService>().GetById(_store, 1));
            // The store service still returns an object, with IdLoja left at 0, while content and
            // posts give null.
            Assert.Equal(0, (await provider.GetRequiredService<IStoreService>().GetStoreByIdAsync(_store))!.IdLoja);
        }
        finally
        {
            StandInServer.ForgetToken();
        }
    }

    [Fact]
    public async Task A_4xx_gives_null_empty_or_false_and_a_5xx_throws_or_gives_null_as_each_service_says()
    {
        var provider = Platform();
        var posts = provider.GetRequiredService<IPostService>();
        var home = provider.GetRequiredService<IHomeEditionService>();
        // FailingStoreId is the store for which the platform answers with a server error.
        const long failing = StandInServer.FailingStoreId;

        // Id 404 and the slug "missing" make the platform answer not found: reads give null and
        // delete gives false.
        Assert.Null(await posts.GetById(_store, 404));
        Assert.False(await posts.DeleteById(_store, 404));
        Assert.Null(await provider.GetRequiredService<IPageService>().ByUrlSeoAsync(_store, "missing"));
        Assert.Null(await home.GetBlockEditorialAsync(_store, 404));
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetRequiredService<IContentService>().SaveAsync(new ContentRequest { IdLoja = failing }));

        // For a 5xx each service reacts its own way. Content lists come back empty, post and home
        // lists throw, and home by id and history give null.
        Assert.Empty(await provider.GetRequiredService<IContentService>().GetListAsync(failing));
        await Assert.ThrowsAsync<HttpRequestException>(() => posts.ListAsync(failing));
        await Assert.ThrowsAsync<HttpRequestException>(() => home.GetListByStoreIdAsync(failing));
        Assert.Null(await home.GetByIdAsync(failing, 1));
        Assert.Null(await provider.GetRequiredService<IHistoryVersionService>().GetAsync(failing, "PAGE", 1));
    }
}
