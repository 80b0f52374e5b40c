/*
 * Declares synchronous directory operations on string paths: a tree listing taking a type string,
 * plus copy, create, delete, move and rename, which return nothing.
 */
using obrono.lib.helpers.Models.Response.Torlelin;
using System.Collections.Generic;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.General;

public interface IDirectoryService
{
    List<DirectoryTreeManagerView> ListDirTree(string type);
    void CopyDir(string path, string newPath);
    /// <summary>
    /// name is a nullable string.
    /// </summary>
    void CreateDir(string path, string? name);
    void DeleteDir(string path);
    void MoveDir(string path, string newPath);
    void RenameDir(string path, string newName);
}
