/*
 * Manages folders under a per-store files root on disk: it lists the tree with file and folder
 * counts, and it creates, copies, moves, renames and deletes folders. The constructor initializes
 * the static FileHelperService with the store id, config file and application root. Every method
 * then relies on that helper to check paths, map them to physical locations through FixPath and
 * find the files root, so an instance must be constructed before any of these calls. Failures
 * surface as exceptions whose message is an error code such as E_DirAlreadyExists.
 */
using obrono.lib.helpers.File;
using obrono.lib.helpers.Models.Response.Torlelin;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.General;


public class DirectoryService : Interfaces.Torlelin.General.IDirectoryService
{

    private readonly long _storeId;
    /// <summary>
    /// Physical application root, stripped from each listed folder in ListDirTree to build its
    /// web-style path.
    /// </summary>
    private readonly string _rootPathApplication;

    public DirectoryService(
        long storeId,
        string fileManagerConfigFile,
        string rootPathApplication
    )
    {

        _rootPathApplication = rootPathApplication;
        _storeId = storeId;
        obrono.lib.helpers.File.FileHelperService.Initialize(storeId, fileManagerConfigFile, rootPathApplication);
    }

    public List<DirectoryTreeManagerView> ListDirTree(string type)
    {
        // A missing files root is created rather than reported, so the listing always includes at
        // least the root.
        DirectoryInfo rootDir = new DirectoryInfo(FileHelperService.GetFilesRoot());

        if (rootDir.Exists == false)
        {
            rootDir.Create();
        }

        List<string> paths = FileHelperService.ListDirs(rootDir.FullName);
        // The root is placed first, followed by the folders in the order ListDirs returns them.
        paths.Insert(0, rootDir.FullName);

        var appRootPath = FileHelperService.FixPath("~/");

        List<DirectoryTreeManagerView> list = new List<DirectoryTreeManagerView>();

        for (int i = 0; i < paths.Count; i++)
        {

            var dirPath = paths[i];
            // Example: with application root C:\app and folder C:\app\files\img, removing the root
            // gives \files\img, the slash conversion gives /files/img, and the slash doubled by
            // the prefix collapses back to /files/img.
            var pathName = ("/" + dirPath.Replace(_rootPathApplication, "").Replace("\\", "/")).Replace("//", "/");
            // Counts only files matching the requested type, while the folder count includes every
            // immediate subfolder.
            var filesNumber = FileHelperService.GetFiles(dirPath, type).Count;
            var directoriesNumber = Directory.GetDirectories(dirPath).Length;

            list.Add(new DirectoryTreeManagerView
            {
                P = pathName,
                F = filesNumber,
                D = directoriesNumber
            });

        }

        return list;

    }

    public void CopyDir(string path, string newPath)
    {

        obrono.lib.helpers.File.FileHelperService.CheckPath(path);
        obrono.lib.helpers.File.FileHelperService.CheckPath(newPath);

        DirectoryInfo origem = new DirectoryInfo(obrono.lib.helpers.File.FileHelperService.FixPath(path));
        // The destination keeps the source's own name, so copying "a/b" into "c" creates "c/b".
        // Only the target folder goes through FixPath, which would create the destination itself.
        DirectoryInfo destino = new DirectoryInfo(System.IO.Path.Combine(obrono.lib.helpers.File.FileHelperService.FixPath(newPath), origem.Name));


        // Both checks run after the paths are mapped; the source must exist and the destination
        // must not, so a copy never merges into an existing folder.
        if (!origem.Exists)
        {
            throw new Exception("E_CopyDirInvalidPath");
        }

        if (destino.Exists)
        {
            throw new Exception("E_DirAlreadyExists");
        }

        obrono.lib.helpers.File.FileHelperService.CopyDirectory(origem.FullName, destino.FullName);

    }

    public void CreateDir(string path, string name)
    {

        obrono.lib.helpers.File.FileHelperService.CheckPath(path);

        var newPath = obrono.lib.helpers.File.FileHelperService.FixPath(path);
        // CombineWithin returns null when name is empty or resolves outside the parent, for
        // example '../other', and that case is reported below as an invalid path.
        var dirNewFull = CombineWithin(newPath, name);

        if (!System.IO.Directory.Exists(newPath))
        {
            throw new Exception("E_CreateDirInvalidPath");
        }

        if (dirNewFull == null)
        {
            throw new Exception("E_CreateDirInvalidPath");
        }

        if (!Directory.Exists(dirNewFull))
        {

            Directory.CreateDirectory(dirNewFull);

        }
        else
        {
            throw new Exception("E_DirAlreadyExists");
        }

    }

    public void DeleteDir(string path)
    {

        obrono.lib.helpers.File.FileHelperService.CheckPath(path);

        string dirFull = obrono.lib.helpers.File.FileHelperService.FixPath(path);


        if (Directory.Exists(dirFull) == false)
        {
            throw new Exception("E_DeleteDirInvalidPath");
        }

        // The mapped path is compared as an exact string with the files root, which is never
        // deleted.
        if (dirFull == obrono.lib.helpers.File.FileHelperService.GetFilesRoot())
        {
            throw new Exception("E_CannotDeleteRoot");
        }

        // Only empty folders are deleted; a folder holding any file or subfolder is refused.
        if (Directory.GetFiles(dirFull).Length > 0 || Directory.GetDirectories(dirFull).Length > 0)
        {
            throw new Exception("E_DeleteNonEmpty");
        }

        Directory.Delete(dirFull);

    }

    public void MoveDir(string path, string newPath)
    {

        obrono.lib.helpers.File.FileHelperService.CheckPath(path);
        obrono.lib.helpers.File.FileHelperService.CheckPath(newPath);

        string origem = obrono.lib.helpers.File.FileHelperService.FixPath(path);

        string destino = obrono.lib.helpers.File.FileHelperService.FixPath(newPath);



        DirectoryInfo dirOrigem = new DirectoryInfo(origem);
        DirectoryInfo dirDestino =
            new DirectoryInfo(System.IO.Path.Combine(destino, dirOrigem.Name));

        var separator = System.IO.Path.DirectorySeparatorChar.ToString();
        // Rejects moving a folder into itself or a descendant. A separator appended to both sides
        // keeps sibling prefixes apart, so moving /files/a into /files/ab is allowed, but moving
        // it into /files/a/b is not.
        if ((dirDestino.FullName.TrimEnd(System.IO.Path.DirectorySeparatorChar) + separator).StartsWith(dirOrigem.FullName.TrimEnd(System.IO.Path.DirectorySeparatorChar) + separator, StringComparison.Ordinal))
            throw new Exception("E_CannotMoveDirToChild");

        if (!dirOrigem.Exists)
            throw new Exception("E_MoveDirInvalisPath");

        if (dirDestino.Exists)
            throw new Exception("E_DirAlreadyExists");


        try
        {
            Directory.Move(dirOrigem.FullName, dirDestino.FullName);
        }
        catch (Exception ex)
        {
            // Any failure from the move is rethrown with an E_MoveDir prefix in front of the
            // underlying message.
            throw new Exception("E_MoveDir: " + ex.Message);
        }

    }

    public void RenameDir(string path, string newName)
    {
        obrono.lib.helpers.File.FileHelperService.CheckPath(path);


        var newPath = obrono.lib.helpers.File.FileHelperService.FixPath(path);

        // The new name is resolved inside the folder's current parent, so a rename never relocates
        // a folder; a name that escapes the parent yields null.
        string dirNewNameFull = CombineWithin(System.IO.Path.GetDirectoryName(newPath), newName);

        if (!Directory.Exists(newPath))
        {
            throw new Exception("E_RenameDirInvalidPath");
        }

        // As in DeleteDir, the files root itself stays where it is.
        if (newPath == obrono.lib.helpers.File.FileHelperService.GetFilesRoot())
        {
            throw new Exception("E_RenameDirInvalidPath");
        }

        if (dirNewNameFull == null)
        {
            throw new Exception("E_RenameDirInvalidPath");
        }

        if (Directory.Exists(dirNewNameFull))
        {
            throw new Exception("E_DirAlreadyExists");
        }

        Directory.Move(newPath, dirNewNameFull);

    }

    /// <summary>
    /// Combines name onto basePath and returns the full path only when it lies strictly inside
    /// basePath, otherwise null. The base gets exactly one trailing separator so the prefix test
    /// matches whole segments: with base /files, the name ../filesX resolves to /filesX, which does
    /// not start with /files/ and gives null. The length test also rejects names such as '.' that
    /// resolve to the base itself.
    /// </summary>
    private static string CombineWithin(string basePath, string name)
    {
        var baseFull = System.IO.Path.GetFullPath(basePath).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, name));

        return full.StartsWith(baseFull, StringComparison.Ordinal) && full.Length > baseFull.Length ? full : null;
    }
}
