/*
 * Declares synchronous file operations on string paths, mixing plain path actions with ones that
 * return ASP.NET Core IActionResult responses and an ImageSharp Image.
 */
using obrono.lib.helpers.Models.Response.Torlelin;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SixLabors.ImageSharp;
using System.Collections.Generic;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.General;

public interface IFileService
{
    List<FileManagerView> ListFiles(string path, string type);
    void CopyFile(string path, string newPath);
    void DeleteFile(string path);
    void MoveFile(string path, string newPath);
    void RenameFile(string path, string newName);
    IActionResult ShowThumbnail(string path, int width, int height);
    /// <summary>
    /// Upload and UploadApi have the same signature: a path and the incoming HttpRequest, returning
    /// a string.
    /// </summary>
    string Upload(string path, HttpRequest request);
    string UploadApi(string path, HttpRequest request);
    Image GetInfo(string path);
    IActionResult CreateTextImage(string text, int width, int height);
}
