using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Tests.Support;
using ExecutionContext = obrono.lib.helpers.Logging.ExecutionContext;

namespace obrono.lib.helpers.Tests;

/// <summary>J11 (typed HTTP calls, against a loopback server) and J12 (document indexing, against the search stand-in).</summary>
public class HttpClientTests(EchoServer echo, StandInServer standIns) : IClassFixture<EchoServer>, IClassFixture<StandInServer>
{
    public class Order
    {
        public string? OrderName { get; set; }
        public int Quantity { get; set; }
        public string? Note { get; set; }
    }

    private static IHttpClientService Client(CapturedLogs? logs = null)
        => Library.Services(Library.Configuration(("Program:XTraceIdName", "X-Trace"), ("Program:ShortEnvironmentName", "test")), logs)
            .GetRequiredService<IHttpClientService>();

    [Fact]
    public async Task Json_calls_send_camel_cased_bodies_without_nulls_with_the_trace_header()
    {
        ExecutionContext.TraceIdentifier = "trace-42";
        var http = Client();

        var (result, ok, errors) = await http.PostRequest<Order, JObject, ApiResponseErrors>(
            echo.BaseUrl + "/echo", new Order { OrderName = "pens", Quantity = 3 }, new() { ["X-Tenant"] = "t1" });

        Assert.True(result!.IsSuccessStatusCode);
        Assert.Null(errors);
        Assert.Equal("POST", ok!["method"]!.ToString());
        Assert.Equal(JObject.Parse("{\"orderName\":\"pens\",\"quantity\":3}"), ok["body"]);
        Assert.Equal("trace-42", ok["trace"]!.ToString());
        Assert.Equal("t1", ok["tenant"]!.ToString());

        var (deleted, deleteBody, _) = await http.DeleteRequest<JObject, object>(echo.BaseUrl + "/echo");
        Assert.Equal("DELETE", deleteBody!["method"]!.ToString());
        Assert.Equal(HttpStatusCode.OK, deleted!.StatusCode);
    }

    [Fact]
    public async Task Error_envelopes_are_read_as_errors_also_when_the_status_says_success()
    {
        var http = Client();

        var (failed, none, errors) = await http.GetRequest<JObject, ApiResponseErrors>(echo.BaseUrl + "/fail");
        Assert.Equal(422, (int)failed!.StatusCode);
        Assert.Null(none);
        Assert.Equal("nope", errors!.Errors[0].Description);

        var (_, asModel, noErrors) = await http.GetRequest<ApiResponseErrors, object>(echo.BaseUrl + "/fail", ignoreHttpError: true);
        Assert.Equal(422, asModel!.Status);
        Assert.Null(noErrors);

        var (soft, softModel, softErrors) = await http.PutRequestErrorDefault<Order, ApiResponse<Order>>(echo.BaseUrl + "/soft-fail", new Order());
        Assert.True(soft!.IsSuccessStatusCode);
        Assert.Null(softModel);
        Assert.Equal("taken", softErrors!.Errors[0].Description);

        var (_, putModel, putErrors) = await http.PutRequest<Order, ApiResponse<Order>, ApiResponseErrors>(echo.BaseUrl + "/soft-fail", new Order());
        Assert.Null(putModel);
        Assert.Null(putErrors);

        await Assert.ThrowsAsync<InvalidOperationException>(() => http.GetRequest<JObject, object>("http://127.0.0.1:9/closed"));
    }

    [Fact]
    public async Task A_success_carrying_another_apis_text_status_is_read_as_the_model_by_both_clients()
    {
        var provider = Library.Services(Library.Configuration());
        foreach (var http in new[] { provider.GetRequiredService<IHttpClientService>(), ActivatorUtilities.CreateInstance<obrono.lib.helpers.Services.Repositories.General.HttpClientService>(provider) })
        {
            var (response, model, errors) = await http.PutRequest<Order, JObject, object>(echo.BaseUrl + "/provider-status", new Order());
            Assert.Equal((201, "EM_PROCESSAMENTO", null), ((int)response!.StatusCode, (string?)model!["status"], errors));
        }
    }

    [Fact]
    public async Task Form_and_multipart_calls_send_fields_and_the_named_upload()
    {
        var http = Client();

        var (_, form, _) = await http.PostFormRequest<JObject, object>(echo.BaseUrl + "/form", content: new Dictionary<string, string> { ["name"] = "ana" });
        Assert.Equal("ana", form!["fields"]!["name"]!.ToString());

        var upload = new DefaultHttpContext();
        var bytes = Encoding.UTF8.GetBytes("file body");
        upload.Request.Form = new FormCollection(new Dictionary<string, StringValues>(), new FormFileCollection
        {
            new FormFile(new MemoryStream(bytes), 0, bytes.Length, "picture", "cat.png") { Headers = new HeaderDictionary(), ContentType = "image/png" },
            new FormFile(new MemoryStream(bytes), 0, bytes.Length, "other", "dog.png") { Headers = new HeaderDictionary(), ContentType = "image/png" }
        });
        var (_, multipart, _) = await http.PostFormRequest<JObject, object>(echo.BaseUrl + "/form", new Dictionary<string, string> { ["album"] = "pets" }, "picture", upload);

        Assert.Equal("pets", multipart!["fields"]!["album"]!.ToString());
        var file = Assert.Single(multipart["files"]!);
        Assert.Equal("cat.png", file["fileName"]!.ToString());
        Assert.Equal(bytes.Length, file["length"]!.Value<int>());
        Assert.Equal("image/png", file["contentType"]!.ToString());
    }

    [Fact]
    public async Task A_client_certificate_is_loaded_beside_the_library_and_a_missing_one_is_reported()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=tests-client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        System.IO.File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "tests-client.pfx"), certificate.Export(X509ContentType.Pkcs12));
        var logs = new CapturedLogs();
        var http = Client(logs);

        var (loaded, _, _) = await http.GetRequest<JObject, object>(echo.BaseUrl + "/echo", certificatePath: "tests-client.pfx");
        var (unloaded, _, _) = await http.GetRequest<JObject, object>(echo.BaseUrl + "/echo", certificatePath: "absent.pfx");

        Assert.True(loaded!.IsSuccessStatusCode && unloaded!.IsSuccessStatusCode);
        Assert.Contains(logs.Entries, e => e.Message == "Certificate path resolved" && e.Scope["AdditionalData"]!.Contains("tests-client.pfx\",\"exists\":true"));
        Assert.Contains(logs.Entries, e => e.Message == "Certificate file not found");
        Assert.DoesNotContain(logs.Entries, e => e.Message.Contains("Failed to load certificate"));
    }

    [Fact]
    public async Task Documents_are_indexed_read_and_listed_in_the_search_engine()
    {
        var http = Client();
        var search = standIns.BaseUrl + "/elastic";

        var created = await http.PostElasticRequest<Order, JObject>(new Order { OrderName = "first" }, search, "Orders");
        Assert.Equal("created", created["result"]!.ToString());
        var id = created["_id"]!.ToString();

        await http.PutElasticRequest<Order, JObject>("fixed-id", new Order { OrderName = "second" }, search, "orders");
        var read = await http.GetElasticRequest<JObject>(id, search, "Order", "orders");
        Assert.Equal("first", read["_source"]!["orderName"]!.ToString());

        var listed = await http.GetListElasticRequest<JObject>(search, "orders");
        Assert.Equal(2, listed["hits"]!["total"]!.Value<int>());

        await http.PostElasticRequest<Order, JObject>(new Order { OrderName = "hourly" }, search);
        var hourly = await http.GetListElasticRequest<JObject>(search, $"test-obrono-log-api-{DateTime.UtcNow:yyyy-MM-dd-HH}");
        Assert.Equal("hourly", hourly["hits"]!["hits"]![0]!["_source"]!["orderName"]!.ToString());

        var untyped = await Assert.ThrowsAnyAsync<Exception>(() => http.GetElasticRequest<JObject>(id, search, "", "orders"));
        Assert.Equal("Please insert a type", untyped.Message);
        var missing = await Assert.ThrowsAnyAsync<Exception>(() => http.GetElasticRequest<JObject>("no-such-id", search, "order", "orders"));
        Assert.Contains("\"found\":false", missing.Message);
    }
}
