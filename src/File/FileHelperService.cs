/*
 * Resolves and guards per-store file paths for a file manager, and offers small file and image
 * helpers. Initialize loads a flat JSON settings file and stores the store id, application root
 * and store files folder in AsyncLocal slots. Every later path method reads those slots, so
 * Initialize must run first in the same async flow. FixPath maps "/" or "~/" to the store root,
 * then tries the path as given, under the store folder and finally under the application root,
 * creating missing directories for extensionless paths. CheckPath uses FixPath to reject anything
 * outside the store's files root. Other helpers pick an image encoder or type label from an
 * extension, and filter, list or copy files and directories.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Text.Json.Nodes;
using obrono.lib.helpers.Helpers.Logging;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Tga;
using SixLabors.ImageSharp.Formats.Webp;

namespace obrono.lib.helpers.File {
    /// <summary>
    /// Static, so all state lives in the AsyncLocal fields; in a flow that never called Initialize
    /// the settings are null, and GetSetting throws a NullReferenceException on ContainsKey.
    /// </summary>
    public static class FileHelperService {
        // Kept per async flow, such as one request, so that services made for two stores at the
        // same time each keep their own store's settings.
        private static readonly AsyncLocal<long> _storeId = new();
        /// <summary>
        /// Copy of RootFolderCustomer taken at Initialize; FixPath and GetFilesRoot read this copy,
        /// not the live property.
        /// </summary>
        private static readonly AsyncLocal<string> _rootFolderCustomer = new();
        private static readonly AsyncLocal<string> _rootPathApplication = new();
        private static readonly AsyncLocal<Dictionary<string, string>> _settings = new();

        public static void Initialize(long storeId,string fileManagerConfigFile, string rootPathApplication) {
            _rootPathApplication.Value = rootPathApplication;
            _settings.Value = ParseJSON(fileManagerConfigFile);
            _storeId.Value = storeId;
            // Must follow the assignments above, because RootFolderCustomer reads both the
            // settings and the store id.
            _rootFolderCustomer.Value = RootFolderCustomer;
        }
        public static Dictionary<string, string> Settings {
            get { return _settings.Value; }
        }
        /// <summary>
        /// Fills the {storeId} placeholder in FILES_ROOT, so "~/files/{storeId}" with store 7 gives
        /// "~/files/7"; a missing FILES_ROOT makes GetSetting return null and Replace then throws.
        /// </summary>
        public static string RootFolderCustomer {
            get {
                return GetSetting("FILES_ROOT")
                    .Replace("{storeId}", _storeId.Value.ToString());
            }
        }
        /// <summary>
        /// A missing key is logged and returns null rather than throwing, so callers must check the
        /// result.
        /// </summary>
        public static string GetSetting(string name) {
            LogHelper<object>.LogInformation("File manager settings variable is null");
            if (!_settings.Value.ContainsKey(name)) {
                LogHelper<object>.LogError("File manager settings variable is null");
                Console.WriteLine("File manager settings variable is null");
                return null!;
            }
            return _settings.Value[name];
        }
        /// <summary>
        /// An action is allowed only when the settings hold a non-empty value under its name; a
        /// missing key and an empty value both throw.
        /// </summary>
        public static void VerifyAction(string action) {
            if (string.IsNullOrEmpty(GetSetting(action))) {
                throw new Exception("Action not allowed.");
            }
        }
        /// <summary>
        /// Expects a JSON object whose values are all strings; the file is read synchronously.
        /// </summary>
        public static Dictionary<string, string> ParseJSON(string file) {
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(file))!;
        }
        /// <summary>
        /// Fractional seconds since 1970-01-01, so 1970-01-02 00:00:30 gives 86430.
        /// </summary>
        public static double LinuxTimestampForImage(DateTime d) {
            DateTime epoch = new(1970, 1, 1);
            return (d - epoch).TotalSeconds;
        }
        /// <summary>
        /// The extension is matched case-insensitively; an unknown or missing extension falls back
        /// to JPEG.
        /// </summary>
        public static IImageEncoder GetImageFormatSixLabors(string path) {
            string extension = System.IO.Path.GetExtension(path).ToLower();
            if (extension == ".png")
                return new PngEncoder();

            if (extension == ".jpg" || extension == ".jpeg")
                return new JpegEncoder();

            if (extension == ".bmp")
                return new BmpEncoder();

            if (extension == ".gif")
                return new GifEncoder();

            if (extension == ".webp")
                return new WebpEncoder();

            if (extension == ".tif" || extension == ".tiff")
                return new TiffEncoder();

            if (extension == ".tga")
                return new TgaEncoder();

            return new JpegEncoder();
        }
        public static bool CanHandleFile(string filename) {
            string fileExtension = System.IO.Path.GetExtension(filename).ToLower();
            string extensions = "pdf jpg jpeg png gif bmp tiff doc docx xls xlsx ppt pptx txt csv xml json zip rar tar gz 7z mp3 mp4 avi mov mkv wav flac html css js sql md log";
            // The extension is lowercased and its dot removed, so "Photo.PDF" matches "pdf"; a
            // name with no extension yields "", which is not in the list.
            return extensions.Split(' ').Contains(fileExtension.Trim().Replace(".", ""));
        }
        public static void CheckPath(string path) {
            // The path must resolve to the store's files root or to something inside it.
            var root = Path.GetFullPath(GetFilesRoot()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Both sides end with exactly one separator, so a root of "/app/files/7" does not
            // accept the sibling "/app/files/70"; the comparison is case-sensitive, and FixPath
            // may create directories while resolving.
            if (!(FixPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.Ordinal)) {
                throw new FileNotFoundException("O caminho '" + path + "' não foi encontrado em nenhuma das pastas permitidas.");
            }
        }
        public static string FixPath(string path) {
            // A bare "/" or "~/" stands for the store root and is rewritten under wwwroot.
            var allPossibleRoots = new[] { "~/", "/" }.Any(a => a == path);
            if (allPossibleRoots) {
                path = "wwwroot/" + _rootFolderCustomer.Value.TrimStart(['~', '/']);
            }
            var wwwfilesPath = Path.Combine(_rootPathApplication.Value, _rootFolderCustomer.Value.TrimStart(['~', '/']));
    
            // When path was "/" or "~/", this check sees the rewritten root.
            if (string.IsNullOrWhiteSpace(path)) {
                throw new ArgumentException("O caminho não pode ser nulo ou vazio.");
            }
            // Judged from the text only, so a directory named "dir.v2" counts as a file.
            var isFile = Path.HasExtension(path);
            // First try: the path resolved against the process's current directory.
            var absolutePathToAppRoot = Path.GetFullPath(path);
            if (System.IO.File.Exists(absolutePathToAppRoot) ||
                Directory.Exists(absolutePathToAppRoot)) {
                return absolutePathToAppRoot;
            }
            // Second try: under the store's files folder; leading slashes are stripped so that
            // Combine does not treat the path as rooted.
            var relativePathToAppRoot = Path.GetFullPath(Path.Combine(wwwfilesPath, path.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            if (System.IO.File.Exists(relativePathToAppRoot) ||
                Directory.Exists(relativePathToAppRoot)) {
                return relativePathToAppRoot;
            }
            // Last try: under the application root, where an extensionless path is created as a
            // directory, so this method can change the disk.
            var fixedPath = Path.GetFullPath(Path.Combine(_rootPathApplication.Value, path.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            if (!isFile) {
                if (!Directory.Exists(fixedPath)) {
                    Directory.CreateDirectory(fixedPath);
                }
                return fixedPath;
            }
            if (isFile) {
                if (System.IO.File.Exists(fixedPath)) {
                    return fixedPath;
                }
            }
            // Only a file that exists in none of the three places reaches here.
            throw new FileNotFoundException("O caminho '" + path + "' não foi encontrado em nenhuma das pastas permitidas.");
        }
        /// <summary>
        /// Every extension other than the four image and two flash ones maps to "file".
        /// </summary>
        public static string GetFileType(string ext) {
            string type = "file";
            ext = ext.ToLower();
            if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif") {
                type = "image";
            } else if (ext == ".swf" || ext == ".flv") {
                type = "flash";
            }
            return type;
        }
        /// <summary>
        /// "#" or "" keeps all files; otherwise each file's GetFileType must equal type, so "image"
        /// keeps .png; subfolders are not searched.
        /// </summary>
        public static List<string> GetFiles(string path, string type) {
            List<string> files = new List<string>();
            if (type == "#") {
                type = "";
            }
            foreach (string file in Directory.GetFiles(path)) {
                FileInfo fi = new FileInfo(file);
                if (GetFileType(fi.Extension) == type || type == "") {
                    files.Add(file);
                }
            }
            return files;
        }
        public static string GetFilesRoot() {
            return Path.Combine(_rootPathApplication.Value, _rootFolderCustomer.Value.TrimStart(['~', '/']));
        }
        /// <summary>
        /// Inserts " - Copy n" before the extension until the name is unused: if "a.txt" and "a -
        /// Copy 1.txt" exist, it returns "a - Copy 2.txt"; the result is a name, not a path.
        /// </summary>
        public static string MakeUniqueFilename(string dir, string filename) {
            var newFilename = filename;
            var i = 0;
            while (System.IO.File.Exists(Path.Combine(dir, newFilename))) {
                i++;
                newFilename = Path.GetFileNameWithoutExtension(filename) + " - Copy " + i + Path.GetExtension(filename);
            }
            return newFilename;
        }
        /// <summary>
        /// Copies recursively; File.Copy without overwrite throws on an existing destination file,
        /// which stops the copy partway.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string destinationDir) {
            Directory.CreateDirectory(destinationDir);
            var files = Directory.GetFiles(sourceDir);
            var directories = Directory.GetDirectories(sourceDir);
            foreach (string file in files) {
                string fileName = Path.GetFileName(file);
                string destinationFilePath = Path.Combine(destinationDir, fileName);
                System.IO.File.Copy(file, destinationFilePath);
            }
            foreach (string directory in directories) {
                string directoryName = Path.GetFileName(directory);
                string destinationSubDir = Path.Combine(destinationDir, directoryName);
                CopyDirectory(directory, destinationSubDir);
            }
        }
        /// <summary>
        /// Returns full paths depth-first, each directory followed by all its descendants; the
        /// start path itself is not included.
        /// </summary>
        public static List<string> ListDirs(string path) {
            String[] dirs = Directory.GetDirectories(path);
            var tree = new List<string>();
            foreach (string dir in dirs) {
                tree.Add(dir);
                tree.AddRange(ListDirs(dir));
            }
            return tree;
        }
    }
}
