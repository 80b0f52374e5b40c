using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using obrono.lib.helpers.Services.Repositories.Torlelin.General;
using obrono.lib.helpers.Tests.Support;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace obrono.lib.helpers.Tests;

/// <summary>FileHelperService keeps the store and settings of the last service made in a flow, so its users run one at a time.</summary>
[CollectionDefinition(Name)]
public class FileManagerCollection
{
    /// <summary>
    /// Every test class marked with this collection name runs one at a time under xUnit, because
    /// FileHelperService keeps the root of the last service made.
    /// </summary>
    public const string Name = "file manager";
}

/// <summary>J31: media files; J32: media folders; both under a temporary application root with the shipped settings.</summary>
[Collection(FileManagerCollection.Name)]
public class MediaTests
{
    /// <summary>
    /// Store 7 puts the files root at &lt;root&gt;/files/7, and every "/files/7/..." path below
    /// assumes it.
    /// </summary>
    private const long Store = 7;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty application root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("media").FullName;
    /// <summary>
    /// The settings file is read from the test output folder, so it has to be copied there on
    /// build.
    /// </summary>
    private static readonly string Settings = Path.Combine(AppContext.BaseDirectory, "filemanager.json");

    /// <summary>
    /// A new service is made on each call, so the static FileHelperService root always points at
    /// this test's store.
    /// </summary>
    private FileService Files() => new(Store, Settings, _root,
        Library.Services(Library.Configuration()).GetRequiredService<ILogService<FileService>>());

    /// <summary>
    /// Every pixel gets the same colour, so the info test can expect a red value of 200 anywhere in
    /// the image.
    /// </summary>
    private static byte[] Png(int width, int height)
    {
        using var image = new Image<Rgba32>(width, height, new Rgba32(200, 30, 30));
        var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Each file is posted under the form field "files". The d field is the only place that names
    /// /files/7/docs for the Upload call that passes an empty path.
    /// </summary>
    private static HttpRequest Form(params (string Name, byte[] Content)[] files)
    {
        var collection = new FormFileCollection();
        collection.AddRange(files.Select(f => new FormFile(new MemoryStream(f.Content), 0, f.Content.Length, "files", f.Name)));
        var context = new DefaultHttpContext();
        context.Request.Form = new FormCollection(new Dictionary<string, StringValues> { ["d"] = "/files/7/docs" }, collection);
        return context.Request;
    }

    /// <summary>
    /// The cast throws unless the action returned a FileStreamResult.
    /// </summary>
    private static Image<Rgba32> Decode(IActionResult result) => Image.Load<Rgba32>(((FileStreamResult)result).FileStream);

    [Fact]
    public void J31_uploaded_files_are_listed_copied_moved_renamed_and_deleted()
    {
        var files = Files();
        Assert.Equal(Path.Combine(_root, "files", "7"), obrono.lib.helpers.File.FileHelperService.GetFilesRoot());

        // tool.exe is refused, so the whole answer reports E_UploadNotAll, yet photo.png and
        // notes.txt are still stored (see the listing counts below).
        var answer = files.Upload("", Form(("photo.png", Png(2400, 1600)), ("notes.txt", "hi"u8.ToArray()), ("tool.exe", [1])));
        Assert.Equal("<script>parent.fileUploaded({\"res\":\"error\",\"msg\":\"E_UploadNotAll\"});</script>", answer);
        // A clashing name gets " - Copy 1" before the extension, and UploadApi returns the name it
        // stored.
        Assert.Equal("photo - Copy 1.png", files.UploadApi("/files/7/docs", Form(("photo.png", Png(10, 10)))));

        // Ordinal order puts "photo - Copy 1.png" first, because ' ' (0x20) sorts before '.'
        // (0x2E).
        var listed = files.ListFiles("/files/7/docs", "image").OrderBy(f => f.P, StringComparer.Ordinal).ToList();
        Assert.Equal(["/files/7/docs/photo - Copy 1.png", "/files/7/docs/photo.png"], listed.Select(f => f.P));
        // The 2400 x 1600 upload is stored at 1200 x 800, with its 3:2 ratio kept.
        Assert.Equal((1200, 800), (listed[1].W, listed[1].H));
        // Three files: the two photos and notes.txt. tool.exe was never written.
        Assert.Equal(3, files.ListFiles("/files/7/docs", "").Count);

        files.CopyFile("/files/7/docs/notes.txt", "/files/7/archive");
        // Copying the same file twice into one folder gives notes.txt and then "notes - Copy
        // 1.txt".
        files.CopyFile("/files/7/docs/notes.txt", "/files/7/archive");
        Assert.Equal(["/files/7/archive/notes - Copy 1.txt", "/files/7/archive/notes.txt"], files.ListFiles("/files/7/archive", "").Select(f => f.P).Order(StringComparer.Ordinal));

        files.MoveFile("/files/7/docs/notes.txt", "/files/7/archive/moved.txt");
        // A move onto an existing name throws a plain Exception whose message is the error code.
        Assert.Equal("E_MoveFileAlreadyExists", Assert.Throws<Exception>(() => files.MoveFile("/files/7/archive/notes.txt", "/files/7/archive/moved.txt")).Message);
        files.RenameFile("/files/7/archive/moved.txt", "final.txt");
        Assert.Equal("hi", System.IO.File.ReadAllText(Path.Combine(_root, "files", "7", "archive", "final.txt")));

        files.DeleteFile("/files/7/archive/final.txt");
        Assert.DoesNotContain(files.ListFiles("/files/7/archive", ""), f => f.P.EndsWith("final.txt"));
        // Only the two photos are left in docs once notes.txt has been moved out.
        Assert.Equal(2, files.ListFiles("/files/7/docs", "").Count);
    }

    [Fact]
    public void J31_thumbnails_info_and_text_images_are_drawn()
    {
        var files = Files();
        files.UploadApi("/files/7/docs", Form(("photo.png", Png(1000, 500))));

        // Height 0 keeps the ratio: 1000 x 500 scaled to width 200 gives 200 x 100.
        using (var thumbnail = Decode(files.ShowThumbnail("/files/7/docs/photo.png", 200, 0)))
            Assert.Equal((200, 100), (thumbnail.Width, thumbnail.Height));
        // With both sides given, the thumbnail is exactly 200 x 200 whatever the source ratio.
        using (var square = Decode(files.ShowThumbnail("/files/7/docs/photo.png", 200, 200)))
            Assert.Equal((200, 200), (square.Width, square.Height));
        // GetInfo returns a disposable image. Its centre pixel keeps the red value 200 from Png.
        using (var info = files.GetInfo("/files/7/docs/photo.png"))
            Assert.Equal((1000, 500, 200), (info.Width, info.Height, (int)info.CloneAs<Rgba32>()[500, 250].R));

        // With height 0 the text image comes out 400 x 300.
        using var text = Decode(files.CreateTextImage("Hello", 400, 0));
        Assert.Equal((400, 300), (text.Width, text.Height));
        int ink = 0;
        text.ProcessPixelRows(rows =>
        {
            for (int y = 0; y < rows.Height; y++)
                foreach (var pixel in rows.GetRowSpan(y))
                    ink += pixel.R < 60 ? 1 : 0;
        });
        // At least 500 dark pixels means text was drawn. At most a quarter of 400 * 300 = 120000,
        // that is 30000, means the background is not dark.
        Assert.InRange(ink, 500, 400 * 300 / 4);
        // The corner is background, expected at a red value of 128 with a tolerance of 4.
        Assert.Equal(128d, text[5, 5].R, 4d);
    }

    [Fact]
    public void J32_folders_are_listed_created_copied_moved_renamed_and_deleted()
    {
        var folders = new DirectoryService(Store, Settings, _root);
        folders.CreateDir("/files/7", "photos");
        System.IO.File.WriteAllText(Path.Combine(_root, "files", "7", "photos", "a.png"), "x");
        folders.CreateDir("/files/7", "archive");

        // CopyDir puts the source folder inside the target, giving archive/photos.
        folders.CopyDir("/files/7/photos", "/files/7/archive");
        Assert.True(System.IO.File.Exists(Path.Combine(_root, "files", "7", "archive", "photos", "a.png")));
        folders.CreateDir("/files/7", "moved");
        // MoveDir also nests: photos ends up as moved/photos.
        folders.MoveDir("/files/7/photos", "/files/7/moved");
        folders.RenameDir("/files/7/archive/photos", "pictures");
        folders.CreateDir("/files/7/archive", "empty");
        folders.DeleteDir("/files/7/archive/empty");

        // Each entry maps a folder path to F (file count) and D (subfolder count). The store root
        // has two subfolders, archive and moved, because "empty" was deleted again.
        var tree = folders.ListDirTree("").ToDictionary(d => d.P, d => (d.F, d.D));
        Assert.Equal(new Dictionary<string, (int, int)>
        {
            ["/files/7"] = (0, 2),
            ["/files/7/archive"] = (0, 1),
            ["/files/7/archive/pictures"] = (1, 0),
            ["/files/7/moved"] = (0, 1),
            ["/files/7/moved/photos"] = (1, 0)
        }, tree);
    }

    [Fact]
    public void File_and_folder_operations_refuse_names_outside_their_folder_missing_files_and_clashes()
    {
        var files = Files();
        var folders = new DirectoryService(Store, Settings, _root);
        folders.CreateDir("/files/7", "docs");
        System.IO.File.WriteAllText(Path.Combine(_root, "files", "7", "docs", "a.txt"), "x");

        // Assert.Throws matches the exact type, so an exception subclass would fail these checks.
        Exception Refused(Action action) => Assert.Throws<Exception>(action);
        Assert.Equal("E_RenameFileInvalidPath", Refused(() => files.RenameFile("/files/7/docs/a.txt", "../a.txt")).Message);
        Assert.Equal("E_FileExtensionForbidden", Refused(() => files.RenameFile("/files/7/docs/a.txt", "a.exe")).Message);
        Assert.Equal("E_CreateDirInvalidPath", Refused(() => folders.CreateDir("/files/7/docs", "../../escape")).Message);
        Assert.Equal("E_RenameDirInvalidPath", Refused(() => folders.RenameDir("/files/7/docs", "..")).Message);
        Assert.Equal("E_CannotMoveDirToChild", Refused(() => folders.MoveDir("/files/7/docs", "/files/7/docs/inner")).Message);
        Assert.Equal("E_CannotDeleteRoot", Refused(() => folders.DeleteDir("/files/7")).Message);
        // Renaming the store root is refused with the invalid-path code, not a separate one.
        Assert.Equal("E_RenameDirInvalidPath", Refused(() => folders.RenameDir("/files/7", "elsewhere")).Message);
        // docs still holds a.txt.
        Assert.Equal("E_DeleteNonEmpty", Refused(() => folders.DeleteDir("/files/7/docs")).Message);
        Assert.Equal("E_DirAlreadyExists", Refused(() => folders.CreateDir("/files/7", "docs")).Message);
        folders.CopyDir("/files/7/docs", "/files/7/copy");
        // A second copy to the same target clashes with the first one.
        Assert.Equal("E_DirAlreadyExists", Refused(() => folders.CopyDir("/files/7/docs", "/files/7/copy")).Message);

        Assert.Throws<FileNotFoundException>(() => files.DeleteFile("/files/7/docs/missing.txt"));
        Assert.Throws<FileNotFoundException>(() => files.CopyFile("/files/7/docs/missing.txt", "/files/7/copy"));
        // The refused "../../escape" left nothing outside the store.
        Assert.False(Directory.Exists(Path.Combine(_root, "files", "escape")));
        System.IO.File.WriteAllBytes(Path.Combine(_root, "outside.png"), Png(4, 4));
        // outside.png exists under the application root, but a path that climbs out of the store
        // is still reported as not found.
        Assert.Throws<FileNotFoundException>(() => files.GetInfo("/files/7/../../outside.png"));
    }

    [Fact]
    public async Task Services_made_for_two_stores_at_once_each_keep_their_own_root()
    {
        // RunContinuationsAsynchronously stops SetResult from running the awaiting side inline, so
        // the steps interleave as store 7 made, store 8 made, then store 7 listed.
        var made = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var otherMade = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var seven = Task.Run(async () =>
        {
            var folders = new DirectoryService(Store, Settings, _root);
            made.SetResult();
            await otherMade.Task;
            // Entry 0 of the tree is the store's own root.
            return folders.ListDirTree("")[0].P;
        });
        await made.Task;
        var eight = new DirectoryService(8, Settings, _root);
        otherMade.SetResult();

        Assert.Equal("/files/7", await seven);
        Assert.Equal("/files/8", eight.ListDirTree("")[0].P);
    }
}
