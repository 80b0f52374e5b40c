/*
 * Exercises separate helper utilities: the template engine, URL slugs, password rules, unique
 * sequential numbers, Newtonsoft reader extensions, the paged-result cast, the home layout
 * catalog, the file helper and file responses. Each test builds its own input. FileHelperService
 * is set up through static calls. xUnit does not run this class in parallel with other classes in
 * the same collection.
 */
using System.Text.Json;
using MvcManagerKo.Controllers;
using Newtonsoft.Json;
using obrono.lib.helpers.Extensions;
using obrono.lib.helpers.File;
using obrono.lib.helpers.Helpers;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Response;

namespace obrono.lib.helpers.Tests;

/// <summary>J10: utilities.</summary>
[Collection(FileManagerCollection.Name)]
public class UtilityTests
{
    /// <summary>
    /// Loop items for the template, which reads the Name property.
    /// </summary>
    private record Product(string Name, decimal Price);

    [Fact]
    public void Template_engine_expands_loops_then_conditions_and_else_branches_then_values()
    {
        // The products entry is a function that takes a string, and the lambda ignores that
        // argument.
        const string template = "{{ foreach %p% in %products(all)% }}[{{ %p.Name% }}]{{ endforeach }}"
                                + "{{ if mode == \"a\" }}A{{ else }}B{{ endif }}|{{ if total > 10 }}big{{ endif }}";
        Dictionary<string, object> Context(string mode, int total) => new()
        {
            ["products"] = (Func<string, IEnumerable<object>>)(_ => [new Product("pen", 2), new Product("ink", 3)]),
            ["mode"] = mode,
            ["total"] = total
        };

        var engine = new TemplateEngine();
        // With mode "a" and total 11, the loop gives [pen][ink], the first if gives A, and total >
        // 10 adds big. With mode "b" and total 5, the else gives B and nothing follows the bar.
        Assert.Equal("[pen][ink]A|big", engine.Render(template, Context("a", 11)));
        Assert.Equal("[pen][ink]B|", engine.Render(template, Context("b", 5)));

        var either = Context("b", 11);
        // A null user renders %user.Name% as empty text. The || condition holds because total is
        // 11.
        either["user"] = null!;
        Assert.Equal("yes[]", engine.Render("{{ if mode == \"a\" || total > 10 }}yes{{ endif }}[{{ %user.Name% }}]", either));
    }

    [Fact]
    public void Template_engine_takes_the_first_if_or_elseif_that_holds()
    {
        var engine = new TemplateEngine();
        string Render(string template, int items) => engine.Render(template, new() { ["items"] = items });
        const string withElse = "{{ if items > 5 }}many{{ elseif items >= 3 }}some{{ else }}few{{ endif }}";

        // Each count takes the first branch that holds: 9 gives many, 3 meets >= 3 and gives some,
        // and 1 falls through to else.
        Assert.Equal(new[] { "many", "some", "few" }, new[] { 9, 3, 1 }.Select(items => Render(withElse, items)));
        // With no else and no branch holding, nothing is written between the brackets.
        Assert.Equal("<>", Render("<{{ if items > 5 }}many{{ elseif items >= 3 }}some{{ endif }}>", 1));
    }

    [Fact]
    public void Slugs_passwords_and_unique_numbers_follow_their_rules()
    {
        // Accented letters become their base letters, punctuation is dropped, spaces become
        // hyphens, and whitespace alone gives an empty slug.
        Assert.Equal("Ola-Mundo-Cafe", NormalizeUrl.Replace("Olá Mundo: Café!"));
        Assert.Equal("", NormalizeUrl.Replace("  "));

        Assert.Empty(ValidatePassword.GetPasswordErrors("Str0ng!Passw"));
        // The string "weak pass" fails five rules at once.
        Assert.Equal(5, ValidatePassword.GetPasswordErrors("weak pass").Count);
        Assert.Contains("Password must contain at least one special character.", ValidatePassword.GetPasswordErrors("NoSpecial123"));

        // Milliseconds since the DateTime epoch, the unit the generator's high bits must match.
        var before = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        // Five thousand tight calls fall within the same millisecond many times, so the check that
        // all are distinct rests on the low 16 bits.
        var numbers = Enumerable.Range(0, 5000).Select(_ => UniqueNumberGenerator.GenerateUniqueSequentialLong()).ToList();
        Assert.Equal(numbers.Count, numbers.Distinct().Count());
        // The time leads each number whole, so numbers of later days stay larger.
        Assert.All(numbers, n => Assert.InRange(n >> 16, before, DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond));
    }

    [Fact]
    public void Json_reader_helpers_skip_comments_and_refuse_the_end_of_the_stream()
    {
        // The reader starts in front of a comment token.
        using var reader = new JsonTextReader(new StringReader("/* note */ [1]"));
        Assert.Equal(JsonToken.StartArray, reader.MoveToContentAndAssert().TokenType);
        // These two reads give the integer 1 and then the end of the array. The next read hits the
        // end of the input and throws.
        reader.ReadAndAssert();
        reader.ReadAndAssert();
        Assert.Throws<JsonReaderException>(() => reader.ReadAndAssert());
    }

    [Fact]
    public void Paged_result_keeps_its_paging_when_cast_to_objects()
    {
        // The cast boxes each item and copies the four paging values unchanged.
        var page = new PagedResult<int> { Items = [1, 2], CurrentPage = 3, PageSize = 2, TotalItems = 9, PagesPerSet = 5 }.ToPagedResultOfObject();
        Assert.Equal(new object[] { 1, 2 }, page.Items);
        Assert.Equal((3, 2, 9, 5), (page.CurrentPage, page.PageSize, page.TotalItems, page.PagesPerSet));
    }

    [Fact]
    public void Every_home_layout_fills_its_grid_with_the_boxes_it_announces()
    {
        // Find trims the id and ignores case.
        Assert.Equal("layout02", HomeLayoutCatalog.Find(" LAYOUT02 ")!.Id);
        Assert.Null(HomeLayoutCatalog.Normalize("layout99"));

        foreach (var layout in HomeLayoutCatalog.All)
        {
            // Expands each cell into every column and row position its span covers.
            var covered = layout.Cells.SelectMany(c =>
                from col in Enumerable.Range(c.Col, c.ColSpan)
                from row in Enumerable.Range(c.Row, c.RowSpan)
                select (col, row)).ToList();
            Assert.Equal(9, covered.Distinct().Count(cell => cell.col is >= 1 and <= 3 && cell.row is >= 1 and <= 3));
            // Nine distinct in-grid positions plus exactly nine covered positions in all means the
            // 3x3 grid is filled with no overlap and no cell outside it.
            Assert.Equal(9, covered.Count);
            Assert.Equal(layout.Boxes, layout.Cells.Count(c => c.Kind == "box"));
            Assert.Equal(layout.Banner, layout.Cells.Any(c => c.Kind == "banner"));
        }
    }

    [Fact]
    public void File_helper_reads_its_settings_and_finds_names_files_and_folders()
    {
        var root = Directory.CreateTempSubdirectory("filehelper").FullName;
        var config = Path.Combine(root, "filemanager.json");
        System.IO.File.WriteAllText(config, "{\"FILES_ROOT\":\"/files/{storeId}\",\"UPLOAD\":\"true\",\"DELETE\":\"\"}");
        // Store id 5 fills the {storeId} placeholder in FILES_ROOT, which gives /files/5.
        FileHelperService.Initialize(5, config, root);

        Assert.Equal("/files/5", FileHelperService.RootFolderCustomer);
        var files = FileHelperService.GetFilesRoot();
        Directory.CreateDirectory(Path.Combine(files, "docs", "old"));
        System.IO.File.WriteAllText(Path.Combine(files, "docs", "a.png"), "x");
        System.IO.File.WriteAllText(Path.Combine(files, "docs", "b.txt"), "y");

        // FixPath turns a relative path into a full path under the files root and throws when the
        // file is missing.
        Assert.Equal(Path.Combine(files, "docs", "a.png"), FileHelperService.FixPath("docs/a.png"));
        Assert.Throws<FileNotFoundException>(() => FileHelperService.FixPath("docs/missing.png"));
        // a.png already exists, so " - Copy 1" goes in front of the extension.
        Assert.Equal("a - Copy 1.png", FileHelperService.MakeUniqueFilename(Path.Combine(files, "docs"), "a.png"));
        // The "image" filter keeps a.png and leaves out b.txt.
        Assert.Equal([Path.Combine(files, "docs", "a.png")], FileHelperService.GetFiles(Path.Combine(files, "docs"), "image"));
        // The extension check ignores case.
        Assert.True(FileHelperService.CanHandleFile("report.PDF"));
        Assert.False(FileHelperService.CanHandleFile("tool.exe"));
        FileHelperService.VerifyAction("UPLOAD");
        // UPLOAD is allowed, while DELETE makes VerifyAction throw a plain Exception.
        Assert.Throws<Exception>(() => FileHelperService.VerifyAction("DELETE"));

        FileHelperService.CopyDirectory(Path.Combine(files, "docs"), Path.Combine(files, "copy"));
        // CopyDirectory copies nested folders and files, and ListDirs reports copy/old two levels
        // down.
        Assert.Contains(Path.Combine(files, "copy", "old"), FileHelperService.ListDirs(files));
        Assert.True(System.IO.File.Exists(Path.Combine(files, "copy", "b.txt")));
    }

    [Fact]
    public void File_responses_are_valid_json_whatever_the_message_holds()
    {
        var service = new FileResponseService();
        // The backslash and quotes must survive escaping, and later checks do the same for newline
        // and tab. A null message becomes a JSON null.
        var error = JsonDocument.Parse(service.GetErrorRes("C:\\media \"x\"")).RootElement;
        Assert.Equal("error", error.GetProperty("res").GetString());
        Assert.Equal("C:\\media \"x\"", error.GetProperty("msg").GetString());
        Assert.Equal("line\n\tnext", JsonDocument.Parse(service.GetErrorRes("line\n\tnext")).RootElement.GetProperty("msg").GetString());
        Assert.Equal(JsonValueKind.Null, JsonDocument.Parse(service.GetErrorRes(null!)).RootElement.GetProperty("msg").ValueKind);
        Assert.Equal("ok", JsonDocument.Parse(service.GetSuccessRes()).RootElement.GetProperty("res").GetString());
    }
}
