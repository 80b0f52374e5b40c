/*
 * Each API prefix gets one catch-all route into Handle, which checks the token, splits the path
 * into the resource, an optional literal, the store id and a key, and then locks that resource's
 * list while it acts. Special routes are tried first, then a generic switch on the HTTP method.
 * Items live as JSON objects in lists keyed by collection name, so resources that name the same
 * collection (post and basic, store and basic, home and basic) share one list. Answers hand out
 * deep clones of stored items, and new ids come from one counter shared by all collections.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Primitives;

namespace StandIns;

/// <summary>
/// Stands in for the platform's REST APIs, kept in memory. The first path segment names the API
/// and the second the resource: /{api}/{resource}[/{literal}]/{storeId}[/{id or slug}]. Every
/// call must carry a bearer token that SecurityStandIn handed out (else 401). POST creates (or
/// replaces, when the body carries a known id) and assigns the id, PUT replaces, DELETE removes,
/// GET reads one by id or slug, a list, or a page of {items,currentPage,pageSize,totalItems,
/// pagesPerSet} filtered by keyword/searchTerm. Answers use the platform's envelope
/// {version,status,body} or {version,status,errors:[{description}]}. Platform:FailingStoreId
/// names a store whose every call answers 500; Platform:ImportKey is the post import key;
/// Platform:Permissions is the permission catalogue (comma-separated names, ids from 1).
/// </summary>
public class PlatformStandIn(SecurityStandIn security, IConfiguration configuration)
{
    /// <summary>A resource: the collection it keeps, its id field, and whether the store id leads its path.</summary>
    private sealed record Resource(string Collection, string? IdField, bool Scoped = true, bool PagedList = false);

    private static readonly Dictionary<(string Api, string Name), Resource> Resources = new()
    {
        [("api-page-content", "content")] = new("content", "idConteudo"),
        [("api-page-content", "content-template")] = new("content-template", "templateId", Scoped: false),
        [("api-page-content", "page")] = new("page", "idPagina"),
        [("api-editorial", "editorial")] = new("editorial", "idEditoria"),
        [("api-post", "post")] = new("post", "idPost", PagedList: true),
        [("api-post", "basic")] = new("post", "idPost"),
        [("api-home-edition", "basic")] = new("home", null),
        [("api-home-edition", "home")] = new("home", null),
        [("api-home-edition", "block-editorial")] = new("block-editorial", "idBloco"),
        [("api-home-edition", "content-editorial")] = new("content-editorial", "idEditoria"),
        [("api-history-version", "version")] = new("version", "historyId"),
        [("api-store", "basic")] = new("store", "idLoja", Scoped: false),
        [("api-store", "store")] = new("store", "idLoja", Scoped: false),
        [("api-store", "configuration")] = new("configuration", "idConfiguracao"),
        [("api-store", "script")] = new("script", "idScript"),
        [("api-menu", "basic")] = new("menu", "idMenu"),
        [("api-client", "user")] = new("user", "idUsuario", PagedList: true),
        [("api-client", "customer")] = new("customer", "idUsuario", PagedList: true),
        [("api-client", "permission")] = new("permission", "idPermissao"),
        [("api-product", "product")] = new("product", "idProduto", PagedList: true),
    };

    private static readonly HashSet<string> Literals = ["paged", "byName", "seo", "tree", "video", "import", "more-visited", "status", "urlseo",
        "highlights", "options", "save", "password", "replace", "pagedByStoreIds"];

    private readonly ConcurrentDictionary<string, List<JsonObject>> _collections = new();
    private long _lastId = 1000;

    public void Map(WebApplication app)
    {
        foreach (var api in Resources.Keys.Select(k => k.Api).Distinct())
            app.Map("/" + api + "/{**path}", (HttpContext context, string path) => Handle(context, api, path));
    }

    private async Task<IResult> Handle(HttpContext context, string api, string path)
    {
        if (!security.IsAuthorized(context.Request.Headers.Authorization))
            return Error(StatusCodes.Status401Unauthorized, "Unauthorized");

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || !Resources.TryGetValue((api, segments[0]), out var resource))
            return Error(StatusCodes.Status404NotFound, "Unknown resource");
        var literal = segments.Skip(1).FirstOrDefault(Literals.Contains);
        var positional = segments.Skip(1).Where(s => !Literals.Contains(s)).ToArray();
        var storeId = resource.Scoped && positional.Length > 0 && long.TryParse(positional[0], out var parsed) ? parsed : (long?)null;
        var key = positional.Skip(resource.Scoped ? 1 : 0).FirstOrDefault();
        if (storeId is { } store && store.ToString() == configuration["Platform:FailingStoreId"])
            return Error(StatusCodes.Status500InternalServerError, "Store " + store + " is failing");

        var query = context.Request.Query;
        var method = context.Request.Method;
        var body = method is "POST" or "PUT" ? await ReadBody(context) : null;
        var items = _collections.GetOrAdd(resource.Collection, _ => []);
        lock (items)
        {
            var inStore = items.Where(i => storeId is null || (long?)i["idLoja"] == storeId).ToList();

            // Routes with rules of their own: one line each.
            if (resource.Collection == "version")
                return method == "POST"
                    ? Ok((long)Save(items, resource, Stamp(body!.AsObject(), storeId, ("itemType", positional[1]), ("itemId", long.Parse(positional[2]))))["historyId"]!)
                    : Ok(List(inStore.Where(v => (string?)v["itemType"] == positional[1] && (long?)v["itemId"] == long.Parse(positional[2]))));
            if (resource.Collection == "page" && method == "POST" && body is JsonArray variants)
                return Ok(ReplaceSeoVariants(storeId, long.Parse(key!), variants));
            if (literal == "seo")
                return Ok(SeoVariants(storeId, long.Parse(key!)));
            if (literal == "import")
                return query["key"] == configuration["Platform:ImportKey"] ? Ok(true) : Error(StatusCodes.Status404NotFound, "Unknown import key");
            if (literal is "status" or "urlseo")
            {
                if (Find(inStore, resource, key) is not { } post)
                    return Error(StatusCodes.Status404NotFound, "Not found");
                post[literal == "status" ? "status" : "urlSeo"] = body!.GetValue<string>();
                return literal == "urlseo" ? Results.Text((string?)post["urlSeo"]) : Ok(true);
            }
            if (literal == "tree")
                return Ok(Tree(inStore, resource, null));
            if (resource.Collection == "store" && method == "POST" && literal is null)
                return Ok(CreateStore(items, resource, body!.AsObject()));
            if (literal == "pagedByStoreIds")
                return Ok(Page(body is JsonArray ids ? inStore.Where(i => ids.Any(id => id?.ToString() == i["idLoja"]?.ToString())).ToList() : inStore, query));
            if (resource.Collection == "configuration" && method == "GET" && key is null)
                return One(inStore.FirstOrDefault());
            if (literal == "options")
                return Ok(MenuOptions(storeId, query["keyword"].FirstOrDefault() ?? ""));
            if (literal == "password")
                return Find(inStore, resource, key) is { } user ? SetPassword(user, body!, replace: segments.Contains("replace")) : Error(StatusCodes.Status404NotFound, "Not found");
            if (resource.Collection == "permission")
                return method == "PUT" ? ReplacePermissions(items, storeId!.Value, positional, body!.AsArray())
                    : Ok(storeId is null ? Catalogue() : List(inStore.Where(p => p["idUsuario"]?.ToString() == key)));
            if (resource.Collection == "product" && method == "GET" && key is null)
                return Ok(literal == "highlights" ? List(Products(inStore, new QueryCollection(new Dictionary<string, StringValues> { ["active"] = "True", ["selling"] = "True" }))) : Page(Products(inStore, query), query, searchAttributes: true));
            if (resource.Collection == "home" && method == "GET")
                return segments[0] == "home" && positional.Length == 1
                    ? Ok(new JsonObject { ["idLoja"] = storeId, ["conteudos"] = List(inStore) })
                    : Ok(List(inStore.Where(h => positional.Length < 2 || h["idLocal"]?.ToString() == positional[1])));
            if (resource.Collection == "home" && method == "PUT")
                return Ok(Save(items, resource, body!.AsObject(), items.FirstOrDefault(h => new[] { "idLoja", "idLocal", "partial" }.All(f => h[f]?.ToString() == body![f]?.ToString()))));

            switch (method)
            {
                case "GET" when literal == "byName":
                    return One(inStore.FirstOrDefault(i => (string?)i["nome"] == query["name"]));
                case "GET" when literal == "video":
                    return One(inStore.FirstOrDefault(i => (string?)i["urlVideo"] == query["urlVideo"]));
                case "GET" when literal == "more-visited":
                    return Ok(List(inStore));
                case "GET" when literal == "paged" || (key is null && resource.PagedList):
                    return Ok(Page(inStore, query));
                case "GET" when key is null:
                    return Ok(List(inStore));
                case "GET":
                    return One(Find(inStore, resource, key));
                case "POST":
                    return Ok(Save(items, resource, Stamp(body!.AsObject(), storeId), FindById(inStore, resource, body![resource.IdField ?? ""]?.ToString())));
                case "PUT":
                    return Find(inStore, resource, key ?? body![resource.IdField!]?.ToString()) is { } existing
                        ? Ok(Save(items, resource, Stamp(body!.AsObject(), storeId), existing))
                        : Error(StatusCodes.Status404NotFound, "Not found");
                case "DELETE":
                    return Find(inStore, resource, key) is { } removed && items.Remove(removed)
                        ? Ok(true)
                        : Error(StatusCodes.Status404NotFound, "Not found");
                default:
                    return Error(StatusCodes.Status405MethodNotAllowed, "Method not allowed");
            }
        }
    }

    private static async Task<JsonNode?> ReadBody(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    private static JsonObject? FindById(IEnumerable<JsonObject> items, Resource resource, string? key)
        => key is null || resource.IdField is null ? null : items.FirstOrDefault(i => i[resource.IdField]?.ToString() == key);

    /// <summary>An item by its numeric id, else by its urlSeo.</summary>
    private static JsonObject? Find(List<JsonObject> items, Resource resource, string? key)
        => FindById(items, resource, key) ?? (key is null || resource.IdField is null ? null : items.FirstOrDefault(i => (string?)i["urlSeo"] == key));

    /// <summary>Puts the path's store id and the given fields on a body.</summary>
    private static JsonObject Stamp(JsonObject body, long? storeId, params (string Field, JsonNode Value)[] fields)
    {
        if (storeId is not null)
            body["idLoja"] = storeId;
        foreach (var (field, value) in fields)
            body[field] = value;
        return body;
    }

    /// <summary>Stores a body in place of existing (keeping its id and creation time) or as a new item with a new id.</summary>
    private JsonObject Save(List<JsonObject> items, Resource resource, JsonObject body, JsonObject? existing = null)
    {
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        if (resource.IdField is not null)
            body[resource.IdField] = existing?[resource.IdField]?.DeepClone() ?? Interlocked.Increment(ref _lastId);
        body["createTimestamp"] = existing?["createTimestamp"]?.DeepClone() ?? now;
        body["updateTimestamp"] = now;
        if (existing is not null)
            items[items.IndexOf(existing)] = body;
        else
            items.Add(body);
        return body;
    }

    /// <summary>The page SEO variants of one original page.</summary>
    private JsonArray SeoVariants(long? storeId, long pageIdOriginal)
    {
        var variants = _collections.GetOrAdd("page-seo", _ => []);
        lock (variants)
            return List(variants.Where(v => IsVariantOf(v, storeId, pageIdOriginal)));
    }

    /// <summary>Replaces the page SEO variants of one original page as a whole.</summary>
    private JsonArray ReplaceSeoVariants(long? storeId, long pageIdOriginal, JsonArray given)
    {
        var variants = _collections.GetOrAdd("page-seo", _ => []);
        lock (variants)
        {
            variants.RemoveAll(v => IsVariantOf(v, storeId, pageIdOriginal));
            variants.AddRange(given.OfType<JsonObject>().Select(v => { var copy = v.DeepClone().AsObject(); copy["storeId"] = storeId; copy["pageIdOriginal"] = pageIdOriginal; return copy; }));
        }
        return given;
    }

    private static bool IsVariantOf(JsonObject variant, long? storeId, long pageIdOriginal)
        => (long?)variant["storeId"] == storeId && (long?)variant["pageIdOriginal"] == pageIdOriginal;

    /// <summary>
    /// Editorials nested under their parent (idEditoriaPai) in editoriasRelacionadas; menus under
    /// theirs (idMenuPai) in children, as one group of items.
    /// </summary>
    private static JsonArray Tree(List<JsonObject> items, Resource resource, long? parent)
    {
        var (parentField, childrenField) = resource.Collection == "menu" ? ("idMenuPai", "children") : ("idEditoriaPai", "editoriasRelacionadas");
        return new([.. items.Where(i => (long?)i[parentField] == parent).Select(i =>
        {
            var node = i.DeepClone().AsObject();
            var children = Tree(items, resource, (long?)i[resource.IdField!]);
            node[childrenField] = resource.Collection == "menu" && children.Count > 0 ? new JsonArray(children) : children;
            return node;
        })]);
    }

    /// <summary>A new store from a CreateStoreRequest, with its configuration and its first user.</summary>
    private JsonObject CreateStore(List<JsonObject> stores, Resource resource, JsonObject request)
    {
        var store = Save(stores, resource, new JsonObject
        {
            ["nomeFantasia"] = request["businessName"]?.DeepClone(),
            ["razaoSocial"] = request["businessName"]?.DeepClone(),
            ["dominio"] = request["domain"]?.DeepClone(),
            ["subdominioTorlelin"] = request["subdomain"]?.DeepClone(),
            ["email"] = request["userEmail"]?.DeepClone(),
            ["celular"] = request["userCellphone"]?.DeepClone(),
            ["ativa"] = true,
            ["status"] = "ACTIVE"
        });
        foreach (var (api, name, item) in new[]
        {
            ("api-store", "configuration", new JsonObject()),
            ("api-client", "user", new JsonObject
            {
                ["nome"] = request["userName"]?.DeepClone(), ["sobrenome"] = request["userLastName"]?.DeepClone(),
                ["email"] = request["userEmail"]?.DeepClone(), ["senha"] = request["userPassword"]?.DeepClone(),
                ["celular"] = request["userCellphone"]?.DeepClone(), ["ativo"] = true, ["status"] = "ACTIVE"
            })
        })
        {
            var related = _collections.GetOrAdd(Resources[(api, name)].Collection, _ => []);
            lock (related)
                Save(related, Resources[(api, name)], Stamp(item, (long?)store["idLoja"]));
        }
        return store;
    }

    /// <summary>The store's editorials and posts whose name matches the keyword, as menu link options.</summary>
    private JsonArray MenuOptions(long? storeId, string keyword)
    {
        var options = new JsonArray();
        foreach (var (collection, idField, nameField, type) in new[] { ("editorial", "idEditoria", "nome", "Editoria"), ("post", "idPost", "titulo", "Post") })
        {
            var items = _collections.GetOrAdd(collection, _ => []);
            lock (items)
                foreach (var item in items.Where(i => (long?)i["idLoja"] == storeId && ((string?)i[nameField] ?? "").Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                    options.Add(new JsonObject { ["id"] = item[idField]?.ToString(), ["nome"] = item[nameField]?.DeepClone(), ["urlSeo"] = item["urlSeo"]?.DeepClone(), ["idLoja"] = storeId, ["tipo"] = type });
        }
        return options;
    }

    /// <summary>Sets a user's password: replace takes the new one as the whole body; a change checks the old one first.</summary>
    private static IResult SetPassword(JsonObject user, JsonNode body, bool replace)
    {
        if (!replace && (string?)user["senha"] != (string?)body["oldPassword"])
            return Error(StatusCodes.Status400BadRequest, "Wrong password");
        user["senha"] = (replace ? body : body["newPassword"])!.DeepClone();
        return Ok(true);
    }

    /// <summary>The permission catalogue: Platform:Permissions, ids from 1.</summary>
    private JsonArray Catalogue()
        => new([.. (configuration["Platform:Permissions"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select((name, i) => (JsonNode)new JsonObject { ["idPermissao"] = i + 1, ["nome"] = name })]);

    /// <summary>Replaces one user's permission ids in a store (path: store, user, company); an id outside the catalogue is refused.</summary>
    private IResult ReplacePermissions(List<JsonObject> items, long storeId, string[] positional, JsonArray ids)
    {
        var catalogue = Catalogue().Select(p => p!.AsObject()).ToList();
        if (ids.Any(id => catalogue.All(p => p["idPermissao"]!.ToString() != id?.ToString())))
            return Error(StatusCodes.Status400BadRequest, "Unknown permission");
        items.RemoveAll(p => (long?)p["idLoja"] == storeId && p["idUsuario"]?.ToString() == positional[1]);
        items.AddRange(ids.Select(id => Stamp(catalogue.First(p => p["idPermissao"]!.ToString() == id!.ToString()).DeepClone().AsObject(), storeId,
            ("idUsuario", long.Parse(positional[1])), ("idEmpresa", long.Parse(positional[2])))));
        return Ok(true);
    }

    /// <summary>Products narrowed by the list's filters: categoryIds (in categorias), brandIds (idMarca), active, selling.</summary>
    private static List<JsonObject> Products(List<JsonObject> items, IQueryCollection query)
        => items.Where(p => (query["categoryIds"].FirstOrDefault() is not { } category || (p["categorias"] as JsonArray ?? []).Any(c => c?["idCategoria"]?.ToString() == category))
            && (query["brandIds"].FirstOrDefault() is not { } brand || p["idMarca"]?.ToString() == brand)
            && (query["active"].FirstOrDefault() is not { } active || string.Equals(p["ativo"]?.ToString(), active, StringComparison.OrdinalIgnoreCase))
            && (query["selling"].FirstOrDefault() is not { } selling || string.Equals(p["venda"]?.ToString(), selling, StringComparison.OrdinalIgnoreCase))).ToList();

    /// <summary>
    /// A page of the items that carry the keyword (keyword or searchTerm) in a text field, sorted by
    /// orderBy/orderByField (any case) in orderDirection/orderByDirection. With searchAttributes, the
    /// attributes of the found items that are offered as filters come too.
    /// </summary>
    private static JsonObject Page(List<JsonObject> items, IQueryCollection query, bool searchAttributes = false)
    {
        var keyword = query["keyword"].FirstOrDefault() ?? query["searchTerm"].FirstOrDefault();
        var found = items.Where(i => string.IsNullOrEmpty(keyword) || i.Any(p => p.Value is JsonValue v
            && v.TryGetValue<string>(out var text) && text.Contains(keyword, StringComparison.OrdinalIgnoreCase))).ToList();
        if ((query["orderBy"].FirstOrDefault() ?? query["orderByField"].FirstOrDefault()) is { } field)
        {
            JsonNode? Value(JsonObject item) => item.FirstOrDefault(p => string.Equals(p.Key, field, StringComparison.OrdinalIgnoreCase)).Value;
            found.Sort((a, b) => Value(a) is JsonValue x && Value(b) is JsonValue y && x.TryGetValue<double>(out var dx) && y.TryGetValue<double>(out var dy)
                ? dx.CompareTo(dy) : string.CompareOrdinal(Value(a)?.ToString(), Value(b)?.ToString()));
            if (string.Equals(query["orderDirection"].FirstOrDefault() ?? query["orderByDirection"].FirstOrDefault(), "DESC", StringComparison.OrdinalIgnoreCase))
                found.Reverse();
        }
        var number = int.TryParse(query["pageNumber"], out var n) && n > 0 ? n : 1;
        var size = int.TryParse(query["pageSize"], out var s) && s > 0 ? s : 10;
        var page = new JsonObject
        {
            ["items"] = List(found.Skip((number - 1) * size).Take(size)),
            ["currentPage"] = number,
            ["pageSize"] = size,
            ["totalItems"] = found.Count,
            ["pagesPerSet"] = 5
        };
        if (searchAttributes)
            page["searchAttributes"] = new JsonArray([.. found.SelectMany(i => i["caracteristicas"] as JsonArray ?? [])
                .Where(a => (bool?)a?["disponivelComoFiltro"] == true).DistinctBy(a => a!.ToJsonString()).Select(a => a!.DeepClone())]);
        return page;
    }

    private static JsonArray List(IEnumerable<JsonObject> items) => new([.. items.Select(i => i.DeepClone())]);

    private static IResult One(JsonObject? item) => item is null ? Error(StatusCodes.Status404NotFound, "Not found") : Ok(item.DeepClone());

    private static IResult Ok(JsonNode? body)
        => Results.Json(new JsonObject { ["version"] = "1.0.0", ["status"] = 200, ["body"] = body });

    private static IResult Error(int status, string description)
        => Results.Json(new JsonObject
        {
            ["version"] = "1.0.0",
            ["status"] = status,
            ["errors"] = new JsonArray(new JsonObject { ["description"] = description })
        }, statusCode: status);
}
