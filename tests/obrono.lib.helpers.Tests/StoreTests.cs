using System.Net.Http.Json;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Content;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Store;
using obrono.lib.helpers.Services.Repositories.Torlelin.Content;
using obrono.lib.helpers.Services.Repositories.Torlelin.Store;
using obrono.lib.helpers.Tests.Support;

namespace obrono.lib.helpers.Tests;

/// <summary>J33-J38: the store services against the platform stand-in.</summary>
[Collection(PlatformCollection.Name)]
public class StoreTests(StandInServer standIns)
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own id in 1,000 to 999,999,999
    /// (the upper bound is exclusive). That keeps names, menus and users from clashing between
    /// tests and earlier runs, and it can never equal StandInServer.FailingStoreId (500).
    /// </summary>
    private readonly long _store = Random.Shared.NextInt64(1_000, 1_000_000_000);

    private ServiceProvider Platform(string masterToken = StandInServer.MasterToken)
        => standIns.Platform(masterToken, services => services
            .AddTransient<IStoreService, StoreService>()
            .AddTransient<IScriptService, ScriptService>()
            .AddTransient<IMenuService, MenuService>()
            .AddTransient<IUserService, UserService>()
            .AddTransient<ICustomerService, CustomerService>()
            .AddTransient<IPermissionService, PermissionService>()
            .AddTransient<IProductService, ProductService>()
            .AddTransient<IEditorialService, EditorialService>());

    [Fact]
    public async Task J33_a_store_is_created_read_listed_updated_configured_and_deleted()
    {
        var stores = Platform().GetRequiredService<IStoreService>();
        // The store id in the name makes the keyword search below match exactly this store.
        var name = "Shop " + _store;

        var created = (await stores.CreateStoreAsync(new CreateStoreRequest { BusinessName = name, Domain = $"shop{_store}.test", UserName = "Ana", UserLastName = "Lima", UserPassword = "s3cret", UserEmail = "ana@shop.test", UserCellphone = "1" }))!;
        Assert.True(created.IdLoja > 0);
        // Asia/Tokyo is UTC+9 all year, so the next assertion expects the default read to use
        // offset zero: a stored 12:00 comes back as 21:00 here and 12:00 there, a difference of 9
        // hours.
        var read = await stores.GetStoreByIdAsync(created.IdLoja, "Asia/Tokyo");
        Assert.Equal((name, $"shop{_store}.test", "ACTIVE"), (read.NomeFantasia, read.Dominio, read.Status));
        Assert.Equal(9, (read.CreateTimestamp - (await stores.GetStoreByIdAsync(created.IdLoja)).CreateTimestamp).TotalHours);
        Assert.Contains(await stores.GetAllStoresAsync(), s => s.IdLoja == created.IdLoja);
        Assert.Equal(created.IdLoja, Assert.Single((await stores.GetPaginatedStores(keyword: name)).Items).IdLoja);
        // No store has id -1, so the by-ids page must skip it and return only the created store.
        Assert.Equal(created.IdLoja, Assert.Single((await stores.GetPaginatedStoresByIds([created.IdLoja, -1])).Items).IdLoja);

        read.Descricao = "Books";
        Assert.Equal("Books", (await stores.UpdateStoreAsync(read))!.Descricao);
        // A fresh read proves the update was stored, not just echoed back by UpdateStoreAsync.
        Assert.Equal("Books", (await stores.GetStoreByIdAsync(created.IdLoja)).Descricao);

        // The configuration is fetched by store, then read back by store plus configuration id.
        var configuration = await stores.GetConfigurationByIdStoreAsync(created.IdLoja);
        configuration.EmailPedidos = "orders@shop.test";
        await stores.UpdateConfigurationAsync(configuration);
        Assert.Equal("orders@shop.test", (await stores.GetConfigurationByIdAsync(created.IdLoja, configuration.IdConfiguracao))!.EmailPedidos);

        Assert.True(await stores.DeleteStoreAsync(created.IdLoja));
        // The second delete finds nothing and gives false instead of throwing.
        Assert.False(await stores.DeleteStoreAsync(created.IdLoja));
        // A read of a missing store throws, while GetConfigurationByIdAsync gives null for a 404.
        await Assert.ThrowsAsync<HttpRequestException>(() => stores.GetStoreByIdAsync(created.IdLoja));
    }

    [Fact]
    public async Task J34_scripts_are_created_read_paged_updated_and_deleted()
    {
        var scripts = Platform().GetRequiredService<IScriptService>();

        // Only this script is active; the second one still counts in GetAllScriptsAsync, so
        // listing does not filter on Ativo.
        var tag = await scripts.CreateScriptAsync(_store, new ScriptRequest { Nome = "Analytics tag", Codigo = "<script>1</script>", Ativo = true, Status = "ACTIVE" });
        await scripts.CreateScriptAsync(_store, new ScriptRequest { Nome = "Chat", Codigo = "<script>2</script>", Status = "ACTIVE" });
        Assert.Equal("Analytics tag", (await scripts.GetScriptByIdAsync(_store, tag.IdScript)).Nome);
        Assert.Equal(2, (await scripts.GetAllScriptsAsync(_store)).Count());
        // The lowercase keyword still finds "Analytics tag" and not "Chat", so the search ignores
        // case.
        Assert.Equal(tag.IdScript, Assert.Single((await scripts.GetPaginatedScripts(_store, "analytics")).Items).IdScript);

        tag.Codigo = "<script>3</script>";
        Assert.Equal("<script>3</script>", (await scripts.UpdateScriptAsync(_store, tag.IdScript, tag)).Codigo);
        Assert.True(await scripts.DeleteScriptAsync(_store, tag.IdScript));
        Assert.False(await scripts.DeleteScriptAsync(_store, tag.IdScript));
    }

    [Fact]
    public async Task J35_menus_keep_their_nesting_in_the_tree_and_link_to_the_stores_editorials()
    {
        var provider = Platform();
        var menus = provider.GetRequiredService<IMenuService>();
        // The editorial with UrlSeo "sports" is what GetOptionsForMenuUrlAsync finds at the end of
        // this test.
        await provider.GetRequiredService<IEditorialService>().CreateEditorialAsync(_store, new EditorialRequest { IdLoja = _store, Nome = "Sports news", UrlSeo = "sports" });

        // Three menus nest through IdMenuPai: Shop, then Books under it, then Novels under Books.
        var top = (await menus.CreateMenuAsync(_store, new MenuRequest { IdLoja = _store, Titulo = "Shop", Url = "/shop", MenuAtivo = true }))!;
        var child = (await menus.CreateMenuAsync(_store, new MenuRequest { IdLoja = _store, IdMenuPai = top.IdMenu, Titulo = "Books", Url = "/books" }))!;
        await menus.CreateMenuAsync(_store, new MenuRequest { IdLoja = _store, IdMenuPai = child.IdMenu, Titulo = "Novels", Url = "/novels" });
        child.Titulo = "All books";
        Assert.Equal("All books", (await menus.UpdateMenuAsync(_store, child))!.Titulo);
        Assert.Equal("All books", (await menus.GetMenuByIdAsync(_store, child.IdMenu))!.Titulo);
        // The flat list still holds all three menus, whatever their depth.
        Assert.Equal(3, (await menus.GetAllMenusAsync(_store)).Count);

        // The tree has one root, Shop, with the renamed child and grandchild under it.
        var root = Assert.IsType<CustomMenuView>(Assert.Single((await menus.GetMenuTreeAsync(_store))!));
        var books = Assert.Single(Assert.Single(root.Children));
        Assert.Equal(("Shop", "All books", "Novels"), (root.Titulo, books.Titulo, Assert.Single(Assert.Single(books.Children)).Titulo));

        var option = Assert.Single((await menus.GetOptionsForMenuUrlAsync(_store, "sports"))!);
        // Tipo "Editoria" marks the option as coming from an editorial.
        Assert.Equal(("Sports news", "sports", "Editoria"), (option.Nome, option.UrlSeo, option.Tipo));
    }

    [Fact]
    public async Task J36_users_and_customers_are_created_read_paged_updated_and_deleted()
    {
        var provider = Platform();
        var users = provider.GetRequiredService<IUserService>();
        var customers = provider.GetRequiredService<ICustomerService>();

        // Only this user gets a password, "old", which the password calls below change.
        var user = (await users.CreateUserAsync(_store, new UserRequest { IdLoja = _store, Nome = "Rui", Email = "rui@shop.test", Senha = "old" }))!;
        await users.CreateUserAsync(_store, new UserRequest { IdLoja = _store, Nome = "Eva", Email = "eva@shop.test" });
        Assert.Equal("Rui", (await users.GetUserByIdAsync(_store, user.IdUsuario))!.Nome);
        Assert.Equal(user.IdUsuario, Assert.Single((await users.GetPaginatedUsers(_store, "rui"))!.Items).IdUsuario);
        user.Cargo = "Editor";
        Assert.Equal("Editor", (await users.UpdateUserAsync(_store, user.IdUsuario, user))!.Cargo);
        // With the right current password, "old" becomes "new".
        Assert.True(await users.UpdateUserPasswordAsync(_store, user.IdUsuario, "old", "new"));
        // Repeating the change with "old" fails because the current password is now "new".
        await Assert.ThrowsAsync<HttpRequestException>(() => users.UpdateUserPasswordAsync(_store, user.IdUsuario, "old", "newer"));
        // This overload sets a password without the current one; the next call proves it took,
        // since changing from "reset" succeeds.
        Assert.True(await users.UpdateUserPasswordAsync(_store, user.IdUsuario, "reset"));
        Assert.True(await users.UpdateUserPasswordAsync(_store, user.IdUsuario, "reset", "final"));
        Assert.True(await users.DeleteUserAsync(_store, user.IdUsuario));
        // A deleted user reads as null, unlike a deleted store, which throws.
        Assert.Null(await users.GetUserByIdAsync(_store, user.IdUsuario));
        Assert.False(await users.DeleteUserAsync(_store, user.IdUsuario));

        var customer = (await customers.CreateCustomerAsync(_store, new UserRequest { IdLoja = _store, Nome = "Caio", Email = "caio@mail.test" }))!;
        Assert.Equal("Caio", (await customers.GetCustomerByIdAsync(_store, customer.IdUsuario))!.Nome);
        Assert.Equal(customer.IdUsuario, Assert.Single((await customers.GetPaginatedCustomers(_store, "caio"))!.Items).IdUsuario);
        // The user service's customer page also holds exactly one entry, so Rui and Eva are not
        // counted as customers.
        Assert.Equal(customer.IdUsuario, Assert.Single((await users.GetPaginatedCustomers(_store))!.Items).IdUsuario);
    }

    [Fact]
    public async Task J37_a_users_permissions_are_replaced_and_read_back()
    {
        var permissions = Platform().GetRequiredService<IPermissionService>();

        Assert.Equal(["Content", "Store", "Users"], (await permissions.GetAllPermissionsAsync())!.Select(p => p.Nome));
        // The arguments after the store are the user (5) and the company (1), as the IdUsuario and
        // IdEmpresa checks below show.
        Assert.True(await permissions.UpdateUserPermissionsAsync(_store, 5, 1, [1, 3]));
        // The second call replaces the set: permission 1 is gone and the result is [2, 3], not the
        // union [1, 2, 3].
        Assert.True(await permissions.UpdateUserPermissionsAsync(_store, 5, 1, [2, 3]));
        var granted = (await permissions.GetUserPermissionsAsync(_store, 5))!.ToList();
        Assert.Equal([(2, "Store"), (3, "Users")], granted.Select(p => (p.IdPermissao, p.Nome)));
        Assert.All(granted, p => Assert.Equal((_store, 5L, 1L), (p.IdLoja, p.IdUsuario, p.IdEmpresa)));
        // A user who never got permissions gives an empty list, not null.
        Assert.Empty((await permissions.GetUserPermissionsAsync(_store, 6))!);
        // Permission id 9 does not exist, and the update throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => permissions.UpdateUserPermissionsAsync(_store, 5, 1, [9]));
    }

    [Fact]
    public async Task J38_products_are_listed_with_their_filters_and_highlights()
    {
        var provider = Platform();
        var token = await GetKoToken.GetAsync(provider.GetRequiredService<IConfiguration>(), provider.GetRequiredService<IHttpClientService>());
        using var http = new HttpClient { DefaultRequestHeaders = { Authorization = new("Bearer", token) } };
        // Four products: Red pen (category 1, brand 7, active, 2), Blue pen (1, 8, active, 3), Old
        // pen (1, 7, inactive, 1) and Ink (2, 7, active, 5); each product's Colour value is the
        // first word of its name.
        foreach (var (name, category, brand, active, price) in new[] { ("Red pen", 1, 7, true, 2m), ("Blue pen", 1, 8, true, 3m), ("Old pen", 1, 7, false, 1m), ("Ink", 2, 7, true, 5m) })
            (await http.PostAsJsonAsync($"{standIns.BaseUrl}/api-product/product/{_store}", new
            {
                nome = name, codigo = name, ativo = active, venda = true, idMarca = brand, valorVendaProduto = price,
                categorias = new[] { new { idCategoria = category, nome = "c" + category } },
                caracteristicas = new[] { new { caracteristica = "Colour", valor = name.Split(' ')[0], disponivelComoFiltro = true } }
            })).EnsureSuccessStatusCode();
        var products = provider.GetRequiredService<IProductService>();

        // Only Red pen passes every filter: Blue pen has brand 8, Old pen is inactive and Ink
        // lacks "pen".
        var pens = await products.GetListAsync(_store, "pen", categoryIds: 1, brandIds: 7, active: true);
        Assert.Equal(["Red pen"], pens.Items.Select(p => p.Nome));
        // Without an active filter Old pen is included, and with no direction given the order is
        // by price descending: Blue 3, Red 2, Old 1.
        Assert.Equal(["Blue", "Red", "Old"], (await products.GetListAsync(_store, "pen", orderBy: "valorVendaProduto")).Items.Select(p => p.Nome.Split(' ')[0]));
        // A null keyword lists everything. By name ascending the order is Blue pen, Ink, Old pen,
        // Red pen, so a page of 2 holds Blue pen and Ink while TotalItems counts all 4.
        var page = await products.GetListAsync(_store, null!, pageSize: 2, orderBy: "nome", orderDirection: "ASC");
        Assert.Equal(4, page.TotalItems);
        Assert.Equal(["Blue pen", "Ink"], page.Items.Select(p => p.Nome));
        // Colour=Old belongs to Old pen, which is not on this page, so the search attributes cover
        // every matching product, not just the page.
        Assert.Contains(page.SearchAttributes, a => a.Caracteristica == "Colour" && a.Valor == "Old");
        // Highlights leave out the inactive Old pen and keep the order in which the products were
        // posted.
        Assert.Equal(["Red pen", "Blue pen", "Ink"], (await products.GetHighlightsAsync(_store)).Select(p => p.Nome));
        // page.Items[1] is Ink, from the name order above.
        Assert.Equal("Ink", (await products.GetById(_store, page.Items[1].IdProduto))!.Nome);
    }

    [Fact]
    public async Task Without_a_token_the_store_services_throw_before_calling_the_platform()
    {
        // GetKoToken keeps its token for the whole process, so it is dropped here to force a new
        // login with the wrong master token.
        StandInServer.ForgetToken();
        var provider = Platform("not-the-master-token");

        Assert.Equal("Not authenticated", (await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetRequiredService<IStoreService>().GetAllStoresAsync())).Message);
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetRequiredService<IMenuService>().GetMenuTreeAsync(_store));
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetRequiredService<IUserService>().DeleteUserAsync(_store, 1));
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetRequiredService<IProductService>().GetById(_store, 1));
    }

    [Fact]
    public async Task A_4xx_gives_null_or_empty_and_a_5xx_throws_or_gives_an_empty_page_as_each_service_says()
    {
        var provider = Platform();
        var products = provider.GetRequiredService<IProductService>();
        var stores = provider.GetRequiredService<IStoreService>();
        const long failing = StandInServer.FailingStoreId;

        // Id 404 reads as null for a product, a configuration and a customer, while a menu read
        // throws.
        Assert.Null(await products.GetById(_store, 404));
        Assert.Null(await stores.GetConfigurationByIdAsync(_store, 404));
        Assert.Null(await provider.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(_store, 404));
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetRequiredService<IMenuService>().GetMenuByIdAsync(_store, 404));

        // For the failing store each service picks its own contract: products and menus throw
        // HttpRequestException, configuration throws ApplicationException, scripts and users give
        // an empty page and permissions give null.
        await Assert.ThrowsAsync<HttpRequestException>(() => products.GetListAsync(failing, "pen"));
        await Assert.ThrowsAsync<HttpRequestException>(() => products.GetHighlightsAsync(failing));
        await Assert.ThrowsAsync<ApplicationException>(() => stores.GetConfigurationByIdAsync(failing, 1));
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetRequiredService<IMenuService>().GetAllMenusAsync(failing));
        Assert.Empty((await provider.GetRequiredService<IScriptService>().GetPaginatedScripts(failing)).Items);
        Assert.Empty((await provider.GetRequiredService<IUserService>().GetPaginatedUsers(failing))!.Items);
        Assert.Null(await provider.GetRequiredService<IPermissionService>().GetUserPermissionsAsync(failing, 1));
    }
}
