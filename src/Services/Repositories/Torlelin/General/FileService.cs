/*
 * Serves a store's file manager: it lists, copies, moves, renames and deletes files, takes uploads
 * and shrinks large images, and builds JPEG thumbnails or text placeholder images as MVC results.
 * Each method that takes a path first passes it to FileHelperService.CheckPath and then resolves
 * it with FixPath to get the path it touches on disk. Those calls rely on the state that
 * FileHelperService.Initialize sets in the constructor. Both upload methods save each accepted
 * form file under a unique name and then pass images to ImageResize, which writes to a temp file
 * and swaps it in. Failures surface as exceptions with codes such as E_MoveFileAlreadyExists,
 * except in the upload paths, which fold them into a result.
 */
using obrono.lib.helpers.File;
using obrono.lib.helpers.Models.Response.Torlelin;
using obrono.lib.helpers.Services.Interfaces.Torlelin.General;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.PixelFormats;
using Image = SixLabors.ImageSharp.Image;
using FileInfo = System.IO.FileInfo;
using Path = System.IO.Path;
using Directory = System.IO.Directory;
using DirectoryInfo = System.IO.DirectoryInfo;
using System;
using Microsoft.AspNetCore.Http;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.Fonts;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Tiff;
using Microsoft.AspNetCore.Http.Features;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.General
{
    // Inside the namespace, so that it wins over obrono.lib.helpers.File.
    using File = System.IO.File;

    public class FileService : IFileService
    {
        private readonly ILogService<FileService> _logger;

        public FileService(
            long storeId,
            string fileManagerConfigFile,
            string rootPathApplication,
            ILogService<FileService> logger
        )
        {
            _logger = logger;
            // Initialization goes through the static FileHelperService, so each new FileService
            // sets its state, kept per async flow, to this store's id and config.
            FileHelperService.Initialize(
                storeId,
                fileManagerConfigFile,
                rootPathApplication
            );
        }

        /// <summary>
        /// Lists the files of the given type under path and fully loads each image to read its
        /// pixel size. An image that fails to load is still listed, with width and height 0, after
        /// the error is logged. Each entry's path joins the caller's own path, not the resolved
        /// one, with the file name, so it keeps the form the caller passed in.
        /// </summary>
        public List<FileManagerView> ListFiles(string path, string type)
        {
            FileHelperService.CheckPath(path);
            string fixedPath = FileHelperService.FixPath(path);

            List<string> files = FileHelperService.GetFiles(fixedPath, type);
            List<FileManagerView> resFiles = new List<FileManagerView>();
            _logger.LogInformation("images", files);

            Console.WriteLine($"Files: {files.Count}");
            for (int i = 0; i < files.Count; i++)
            {
                FileInfo fi = new FileInfo(files[i]);

                int width = 0;
                int height = 0;
                if (FileHelperService.GetFileType(fi.Extension) == "image")
                {
                    try
                    {
                        using (var image = Image.Load(fi.FullName))
                        {
                            width = image.Width;
                            height = image.Height;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error list files: " + e.Message);
                        _logger.LogError(e, "Error processing image: " + fi.FullName);
                    }
                }

                // The timestamp from LinuxTimestampForImage is rounded up with Math.Ceiling, so a
                // fractional value such as 1.2 becomes 2. The size is the file length in bytes.
                resFiles.Add(new FileManagerView
                {
                    P = path + "/" + fi.Name,
                    T = Math.Ceiling(FileHelperService.LinuxTimestampForImage(fi.LastWriteTime)),
                    S = fi.Length,
                    W = width,
                    H = height
                });
            }
            return resFiles;
        }

        /// <summary>
        /// The caller disposes the image.
        /// </summary>
        public Image GetInfo(string path)
        {
            FileHelperService.CheckPath(path);
            // The image is loaded in full from the resolved path. A missing or unreadable file
            // makes Image.Load throw to the caller.
            return Image.Load(FileHelperService.FixPath(path));
        }

        /// <summary>
        /// newPath is a folder, not a file name. The copy keeps the source's file name, made unique
        /// within that folder, so copying a/b.jpg into c, where c/b.jpg exists, gets a different
        /// name from MakeUniqueFilename.
        /// </summary>
        public void CopyFile(string path, string newPath)
        {
            FileHelperService.CheckPath(path);
            FileHelperService.CheckPath(newPath);
            string fixedPath = FileHelperService.FixPath(path);
            string fixedNewPath = FileHelperService.FixPath(newPath);

            // Only the source is checked for existence. The target folder is not created here, so
            // File.Copy throws if it is missing.
            if (!File.Exists(fixedPath))
            {
                throw new Exception("E_CopyFileInvalidPath");
            }

            // File.Copy without overwrite throws if the target name already exists, so the name is
            // taken from MakeUniqueFilename first, in the target folder.
            string newFileName = FileHelperService.MakeUniqueFilename(fixedNewPath, Path.GetFileName(fixedPath));

            File.Copy(fixedPath, Path.Combine(fixedNewPath, newFileName));
        }

        /// <summary>
        /// Deletes regular files only: File.Exists is false for a directory, so a folder path
        /// raises E_DeleteFileInvalidPath.
        /// </summary>
        public void DeleteFile(string path)
        {
            FileHelperService.CheckPath(path);
            path = FileHelperService.FixPath(path);
            if (!File.Exists(path))
            {
                throw new Exception("E_DeleteFileInvalidPath");
            }

            File.Delete(path);
        }

        public void MoveFile(string path, string newPath)
        {
            FileHelperService.CheckPath(path);
            // newPath names a file that does not exist yet, so its folder is the one checked and
            // resolved, and the new name is kept.
            string newFolder = Path.GetDirectoryName(newPath);
            FileHelperService.CheckPath(newFolder);
            string fixedPath = FileHelperService.FixPath(path);
            // For example, newPath a/b/c.jpg has a/b checked and resolved, and the file name c.jpg
            // is kept.
            string fixedNewPath = Path.Combine(FileHelperService.FixPath(newFolder), Path.GetFileName(newPath));

            if (!File.Exists(fixedPath))
            {
                throw new Exception("E_MoveFileInvalidPath");
            }

            // This explicit check makes an existing target report E_MoveFileAlreadyExists instead
            // of the IOException that File.Move would raise.
            if (File.Exists(fixedNewPath))
            {
                throw new Exception("E_MoveFileAlreadyExists");
            }

            File.Move(fixedPath, fixedNewPath);
        }

        public void RenameFile(string path, string newName)
        {
            FileHelperService.CheckPath(path);
            // newName must be a bare file name. Path.GetFileName strips any folder part, so a
            // value such as x/y.jpg differs from its own result and is rejected. The names . and
            // .. are rejected too, since they point at folders.
            if (string.IsNullOrEmpty(newName) || Path.GetFileName(newName) != newName || newName == "." || newName == "..")
            {
                throw new Exception("E_RenameFileInvalidPath");
            }
            string fixedPath = FileHelperService.FixPath(path);
            // The renamed file stays in the source's folder.
            string fixedNewPath = Path.Combine(Path.GetDirectoryName(fixedPath), newName);

            if (!File.Exists(fixedPath))
            {
                throw new Exception("E_RenameFileInvalidPath");
            }

            // The extension check runs only after the source is known to exist, so a missing
            // source reports E_RenameFileInvalidPath even when the new name is also forbidden.
            if (!FileHelperService.CanHandleFile(newName))
            {
                throw new Exception("E_FileExtensionForbidden");
            }

            // No check for an existing target is made here. File.Move without overwrite throws
            // IOException if a file of that name is already there.
            File.Move(fixedPath, fixedNewPath);
        }

        /// <summary>
        /// Center-crops the image to the requested aspect ratio, scales it down to fit width by
        /// height, and returns it as a JPEG stream. A height of 0 keeps the source ratio. Requested
        /// sizes larger than the source are clamped, so the result is not scaled up past the
        /// source.
        /// </summary>
        public IActionResult ShowThumbnail(string path, int width, int height)
        {
            FileHelperService.CheckPath(path);

            using (var image = Image.Load(FileHelperService.FixPath(path)))
            {
                int originalWidth = image.Width;
                int originalHeight = image.Height;

                int cropWidth = originalWidth;
                int cropHeight = originalHeight;
                int cropX = 0;
                int cropY = 0;

                double ratio = (double)originalWidth / originalHeight;

                if (height == 0)
                {
                    // Example: a 1200x800 source has ratio 1.5, so width 300 gives height 200.
                    height = (int)Math.Floor(width / ratio); // maintain aspect ratio
                }

                if (width > originalWidth)
                {
                    width = originalWidth;
                }

                if (height > originalHeight)
                {
                    height = originalHeight;
                }

                double cropRatio = (double)width / height;
                // Guards two cases. Width and height both 0 give 0/0, which is NaN. Width 0 with a
                // positive height gives a ratio of 0, which would make the crop sizes below 0.
                // Both fall back to a square crop.
                if (double.IsNaN(cropRatio) || cropRatio == 0)
                {
                    cropRatio = 1;
                }

                // The crop is the largest box of ratio cropRatio that fits the source. For
                // example, 1000x500 with 200x200 requested gives cropRatio 1 and a 500x500 crop.
                cropWidth = (int)Math.Floor(originalHeight * cropRatio);
                cropHeight = (int)Math.Floor(cropWidth / cropRatio);

                // This happens for very wide requests. For example, 1000x100 from a 1000x500
                // source gives cropRatio 10 and a first width of 5000, clamped to 1000 with height
                // 100.
                if (cropWidth > originalWidth)
                {
                    cropWidth = originalWidth;
                    cropHeight = (int)Math.Floor(cropWidth / cropRatio);
                }

                if (cropHeight > originalHeight)
                {
                    cropHeight = originalHeight;
                    cropWidth = (int)Math.Floor(cropHeight * cropRatio);
                }

                if (cropWidth < originalWidth)
                {
                    // Centers the crop: in the 1000x500 example with a 500x500 crop, cropX is 250.
                    cropX = (int)Math.Floor(((double)originalWidth - cropWidth) / 2);
                }

                if (cropHeight < originalHeight)
                {
                    cropY = (int)Math.Floor(((double)originalHeight - cropHeight) / 2);
                }

                // ResizeMode.Max fits the cropped image within width by height while keeping its
                // ratio.
                image.Mutate(x => x.Crop(new Rectangle(cropX, cropY, cropWidth, cropHeight))
                                   .Resize(new ResizeOptions
                                   {
                                       Size = new SixLabors.ImageSharp.Size(width, height),
                                       Mode = ResizeMode.Max
                                   }));

                // The stream is handed to FileStreamResult, which writes it out, rather than
                // disposed here. It is rewound to 0 so the response starts at the first byte.
                var ms = new MemoryStream();
                image.SaveAsJpeg(ms);

                ms.Position = 0;
                return new FileStreamResult(ms, "image/jpeg");
            }
        }

        /// <summary>
        /// Fills in a missing side using a 4:3 ratio. Height 300 with width 0 gives width 400,
        /// width 1000 with height 0 gives height 750, and neither side given gives 800x600. The
        /// float result is truncated by the int cast, and two positive sides are returned unchanged
        /// whatever their ratio.
        /// </summary>
        public (int Width, int Height) CalculateProportionalDimensions(int width, int height)
        {
            const float aspectRatio = 4f / 3f;

            if (width <= 0 && height <= 0)
            {
                // Default size if no dimensions provided
                width = 800;
                height = 600;
            }
            else if (width <= 0)
            {
                // Calculate width based on height
                width = (int)(height * aspectRatio);
            }
            else if (height <= 0)
            {
                // Calculate height based on width
                height = (int)(width / aspectRatio);
            }

            return (width, height);
        }

        /// <summary>
        /// Renders the text in black, bold, 40 pt and centered, on a gray canvas sized by
        /// CalculateProportionalDimensions, and returns it as a JPEG stream.
        /// </summary>
        public IActionResult CreateTextImage(string text, int width, int height)
        {
            // Calculate dimensions maintaining aspect ratio
            var (imageWidth, imageHeight) = CalculateProportionalDimensions(width, height);

            // Define background color (Gray)
            Rgba32 backgroundColor = new Rgba32(128, 128, 128);

            // Define text style (Black and bold)
            Rgba32 textColor = new Rgba32(0, 0, 0);

            using (var image = new Image<Rgba32>(imageWidth, imageHeight))
            {
                // Fill background
                image.Mutate(x => x.Fill(backgroundColor));

                // Setup font configuration
                var collection = new FontCollection();
                // Uses the first font family found among the host's system fonts, so the typeface
                // depends on the machine.
                var fontFamily = collection.AddSystemFonts().Families.FirstOrDefault();

                var font = new Font(fontFamily, 40, SixLabors.Fonts.FontStyle.Bold);

                // The origin is the canvas center, and with both alignments centered the text
                // block is centered on that point. Lines wrap at the full image width with no
                // margin.
                var textOptions = new RichTextOptions(font)
                {
                    HorizontalAlignment = HorizontalAlignment.Center, // Center horizontally
                    VerticalAlignment = VerticalAlignment.Center, // Center vertically
                    Origin = new(imageWidth / 2, imageHeight / 2),
                    WrappingLength = imageWidth, // Wrap text if it exceeds image width
                    Dpi = 72 // Standard DPI
                };

                image.Mutate(ctx =>
                {
                    ctx.DrawText(
                        textOptions,
                        text,
                        Color.Black
                    ).Resize(new ResizeOptions
                    {
                        Size = new SixLabors.ImageSharp.Size(imageWidth, imageHeight),
                        Mode = ResizeMode.Max
                    });
                });

                // Convert to stream
                var ms = new MemoryStream();
                image.SaveAsJpeg(ms);
                ms.Position = 0;

                return new FileStreamResult(ms, "image/jpeg");
            }
        }

        /// <summary>
        /// Saves every form file whose name CanHandleFile accepts into the target folder and
        /// answers with a script tag that calls parent.fileUploaded with a JSON result. A rejected
        /// file only marks the result as E_UploadNotAll: the remaining files are still saved, and a
        /// later success does not clear that error.
        /// </summary>
        public string Upload(string path, HttpRequest request)
        {

            if (string.IsNullOrWhiteSpace(path))
            {
                // With no path argument, the target folder comes from the form field d.
                path = request.Form["d"];
            }
            FileHelperService.CheckPath(path);
            path = FileHelperService.FixPath(path);

            var res = GetSuccessRes("");

            try
            {
                // An exception inside the loop stops it, so files after the failing one are not
                // saved, and the exception's message becomes the error result.
                foreach (IFormFile file in request.Form.Files)
                {
                    if (FileHelperService.CanHandleFile(file.FileName))
                    {
                        string newFileName = FileHelperService.MakeUniqueFilename(path, file.FileName);
                        string newFilePath = Path.Combine(path, newFileName);

                        // The folder is created on demand before the first write into it.
                        DirectoryInfo directoryInfo = new DirectoryInfo(path);
                        if (!directoryInfo.Exists)
                        {
                            directoryInfo.Create();
                        }

                        // FileMode.Create overwrites any existing file at newFilePath, whose name
                        // comes from MakeUniqueFilename for this folder.
                        using (FileStream stream = new FileStream(newFilePath, FileMode.Create))
                        {
                            file.CopyTo(stream);
                        }

                        if (FileHelperService.GetFileType(new FileInfo(newFileName).Extension) == "image")
                        {
                            int width = 0;
                            int height = 0;

                            // A missing setting falls back to 1200. A setting that is not a number
                            // makes TryParse leave 0, which ImageResize treats as no limit on that
                            // side.
                            int.TryParse(FileHelperService.GetSetting("MAX_IMAGE_WIDTH") ?? "1200", out width);
                            int.TryParse(FileHelperService.GetSetting("MAX_IMAGE_HEIGHT") ?? "1200", out height);

                            // A failed resize is only logged, so the upload stays saved at its
                            // original size.
                            try
                            {
                                ImageResize(newFilePath, newFilePath, width, height);
                            }
                            catch (Exception e)
                            {
                                _logger.LogError(e, "Error to resize image");
                            }
                        }
                    }
                    else
                    {
                        res = GetErrorRes("E_UploadNotAll");
                    }
                }
            }
            catch (Exception e)
            {
                res = GetErrorRes(e.Message);
            }

            // The JSON result is embedded straight into the script call as its argument.
            return "<script>parent.fileUploaded(" + res + ");</script>";
        }

        /// <summary>
        /// Runs the same save and resize steps as Upload but returns the unique name of the last
        /// image saved, or an empty string when no image was saved. Other accepted files are
        /// stored, but their names are not returned.
        /// </summary>
        public string UploadApi(string path, HttpRequest request)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                path = request.Form["d"];
            }
            FileHelperService.CheckPath(path);
            path = FileHelperService.FixPath(path);

            var res = GetSuccessRes("");
            string? newFileName = null;
            try
            {
                foreach (IFormFile file in request.Form.Files)
                {
                    if (FileHelperService.CanHandleFile(file.FileName))
                    {
                        string savedFileName = FileHelperService.MakeUniqueFilename(path, file.FileName);
                        string newFilePath = Path.Combine(path, savedFileName);

                        DirectoryInfo directoryInfo = new DirectoryInfo(path);
                        if (!directoryInfo.Exists)
                        {
                            directoryInfo.Create();
                        }

                        using (FileStream stream = new FileStream(newFilePath, FileMode.Create))
                        {
                            file.CopyTo(stream);
                        }

                        if (FileHelperService.GetFileType(new FileInfo(savedFileName).Extension) == "image")
                        {
                            int width = 0;
                            int height = 0;

                            int.TryParse(FileHelperService.GetSetting("MAX_IMAGE_WIDTH") ?? "1200", out width);
                            int.TryParse(FileHelperService.GetSetting("MAX_IMAGE_HEIGHT") ?? "1200", out height);

                            try
                            {
                                ImageResize(newFilePath, newFilePath, width, height);
                            }
                            catch (Exception e)
                            {
                                _logger.LogError(e, "Error to resize image");
                            }
                            // Set only for images, and overwritten by each later image in the same
                            // request.
                            newFileName = savedFileName;
                        }

                    }
                    else
                    {
                        res = GetErrorRes("E_UploadNotAll");
                    }
                }
            }
            catch (Exception e)
            {
                res = GetErrorRes(e.Message);
            }

            return newFileName ?? "";
        }

        /// <summary>
        /// Scales the image at path down to fit width by height, keeping its ratio, and writes it
        /// to dest. dest is replaced only after the whole result has been saved to the temp file,
        /// so a failed save leaves any existing dest file in place.
        /// </summary>
        private void ImageResize(string path, string dest, int width, int height)
        {
            // The temp file sits in the system temp folder under dest's file name with a unique
            // prefix, so two resizes of the same name at once each have their own.
            string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(dest));

            try
            {
                using (var image = Image.Load(path))
                {
                    float ratio = (float)image.Width / image.Height;

                    // Images already within both limits are left untouched; a limit of 0 is no
                    // limit on that side. The early return skips the temp file entirely.
                    if ((width == 0 || image.Width <= width) && (height == 0 || image.Height <= height))
                    {
                        return;
                    }

                    int newWidth = width;
                    int newHeight = (int)Math.Floor(newWidth / ratio); // Use ratio as float
                    
                    // && binds tighter than ||, so this switches to fitting by height when the
                    // width-based height is too tall or when there is no width limit. With
                    // 1200x1200 limits, 3000x2000 becomes 1200x800 by width. 2000x3000 first gives
                    // a height near 1800, over the limit, and then 800x1200 by height.
                    if (height > 0 && newHeight > height || width == 0)
                    {
                        newHeight = height;
                        newWidth = (int)Math.Floor(newHeight * ratio); // Use ratio as float
                    }

                    image.Mutate(x => x.Resize(newWidth, newHeight));

                    string destDir = Path.GetDirectoryName(dest);
                    if (!Directory.Exists(destDir))
                        Directory.CreateDirectory(destDir);

                    // The output format is chosen from dest's extension by
                    // GetImageFormatSixLabors.
                    image.Save(tempFile, FileHelperService.GetImageFormatSixLabors(dest));
                }

                // Delete comes before Move because File.Move without overwrite throws while dest
                // exists. In the upload paths, path and dest are the same file.
                if (File.Exists(dest))
                    File.Delete(dest);

                File.Move(tempFile, dest);
            }
            catch (Exception e)
            {
                // Any failure, including a load error, is rethrown with the original as the inner
                // exception.
                throw new Exception("Error to resize image", e);
            }
            finally
            {
                // Cleanup on error
                if (File.Exists(tempFile))
                {
                    // After a successful move the temp file no longer exists, so this only removes
                    // leftovers from a failed save or move. A failed delete is printed and
                    // swallowed so it does not hide the exception being thrown.
                    try { File.Delete(tempFile); }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error to delete temp file: " + e.Message);
                    }
                }
            }
        }

        private string GetSuccessRes(string msg = "")
        {
            return GetResultStr("ok", msg);
        }

        private string GetErrorRes(string msg)
        {
            return GetResultStr("error", msg);
        }

        private string GetResultStr(string type, string msg)
        {
            // Builds the JSON by hand and escapes double quotes in the message. For example,
            // GetErrorRes("E_UploadNotAll") gives {"res":"error","msg":"E_UploadNotAll"}.
            return $"{{\"res\":\"{type}\",\"msg\":\"{msg.Replace("\"", "\\\"")}\"}}";
        }
    }
}
