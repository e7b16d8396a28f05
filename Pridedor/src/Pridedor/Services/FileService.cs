/*
 * Resolves and creates the application's folders for shared documents, per-user data, temporary
 * files and issued invoices, builds file paths inside them, deletes generated files, and wraps
 * Avalonia's file and folder pickers. The constructor sets PublicPath and AppDataPath once, and
 * the instance path properties and methods derive everything from those two fields. The static
 * helpers recompute their folders from environment variables on every call and create missing
 * directories as they go. The picker helpers find the main window's top level through the classic
 * desktop lifetime and throw when there is none. All of them return local paths and write nothing,
 * except the obsolete bulk save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Pridedor.Models;

namespace Pridedor.Services
{
    public class FileService
    {
        /// <summary>
        /// Used as the last folder level under local application data and under the shared
        /// documents folder.
        /// </summary>
        private const string AppName = "Pridedor";
        /// <summary>
        /// Set by the constructor from GetAllUserDocumentsPath; deletePublicFiles removes every
        /// file directly inside it.
        /// </summary>
        public string PublicPath;
        /// <summary>
        /// Per-user data root. Falls back to PublicPath when the local application data folder
        /// cannot be resolved.
        /// </summary>
        public string AppDataPath;

        /// <summary>
        /// Recomputed on every access, so it follows any later change to AppDataPath.
        /// </summary>
        public string AppDataTempPath => Path.Combine(AppDataPath, "Temp");
        /// <summary>
        /// Not created by the constructor; IssuedInvoiceXmlPath creates it on first use.
        /// </summary>
        public string IssuedInvoicesPath => Path.Combine(AppDataPath, "Wystawione");

        public FileService()
        {
            // This creates directories and throws InvalidOperationException when neither PUBLIC
            // nor ALLUSERSPROFILE is set, so construction fails in that case.
            PublicPath = GetAllUserDocumentsPath();
            string localDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // An empty result means the special folder is unavailable on this platform.
            if (string.IsNullOrEmpty(localDataPath))
                AppDataPath = PublicPath;
            else
                AppDataPath = Path.Combine(localDataPath, AppName);
            // Directory.CreateDirectory also creates missing parents, so this creates AppDataPath
            // as well as Temp.
            CreateDirectoryIfNotExist(AppDataTempPath);
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing for an existing folder; the check only skips that
        /// call.
        /// </summary>
        public static void CreateDirectoryIfNotExist(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Resolves the same per-user folder as the constructor, but its fallback is
        /// GetAllUsersPath rather than the documents path, and it creates the folder on every call.
        /// The certificate path helpers depend on this.
        /// </summary>
        public static string GetAppDataPath()
        {
            string localDataPath =
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string appPath = string.IsNullOrEmpty(localDataPath)
                ? GetAllUsersPath()
                : Path.Combine(localDataPath, AppName);

            CreateDirectoryIfNotExist(appPath);
            return appPath;
        }

        public static string GetCertPath()
        {
            // Only builds the path; the file is neither created nor checked.
            return Path.Combine(GetAppDataPath(), "cert.crt");
        }

        public static string GetCertKeyPath()
        {
            return Path.Combine(GetAppDataPath(), "key.key");
        }

        /// <summary>
        /// Builds PUBLIC (or ALLUSERSPROFILE)\Dalnonex\Pridedor\ and creates each level. The result
        /// always ends with a backslash, so callers may append a file name directly.
        /// </summary>
        public static string GetAllUsersPath()
        {
            // PUBLIC is preferred; ALLUSERSPROFILE is used only when PUBLIC is unset or empty.
            string dataPath = Environment.GetEnvironmentVariable("PUBLIC");

            if (string.IsNullOrEmpty(dataPath))
                dataPath = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");

            if (string.IsNullOrEmpty(dataPath))
                throw new InvalidOperationException("Brak PUBLIC i ALLUSERSPROFILE");

            // Makes sure a separator exists before the next level is appended by string
            // concatenation.
            if (!dataPath.EndsWith("\\"))
                dataPath += "\\";

            // Each level is created before the next is appended. With PUBLIC = C:\Users\Public,
            // the first folder is created directly under C:\Users\Public\.
            dataPath += "Dalnonex";
            CreateDirectoryIfNotExist(dataPath);
            dataPath += "\\Pridedor";
            CreateDirectoryIfNotExist(dataPath);
            dataPath += "\\";
            return dataPath;
        }

        /// <summary>
        /// Like GetAllUsersPath, but it places the two application folders inside an existing
        /// documents subfolder of the shared profile, and it also returns a path with a trailing
        /// backslash.
        /// </summary>
        public static string GetAllUserDocumentsPath()
        {
            string dataPath = Environment.GetEnvironmentVariable("PUBLIC");

            if (string.IsNullOrEmpty(dataPath))
                dataPath = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");

            if (string.IsNullOrEmpty(dataPath))
                throw new InvalidOperationException("Brak PUBLIC i ALLUSERSPROFILE");

            if (!dataPath.EndsWith("\\"))
                dataPath += "\\";

            // The four documents folder names are tried in this fixed order and the first existing
            // one wins. When none exists, the result is GetAllUsersPath, which has no documents
            // level.
            if (Directory.Exists(Path.Combine(dataPath, "Documents")))
                dataPath = Path.Combine(dataPath, "Documents");
            else if (Directory.Exists(Path.Combine(dataPath, "Dokumenty")))
                dataPath = Path.Combine(dataPath, "Dokumenty");
            else if (Directory.Exists(Path.Combine(dataPath, "Moje Dokumenty")))
                dataPath = Path.Combine(dataPath, "Moje Dokumenty");
            else if (Directory.Exists(Path.Combine(dataPath, "My Documents")))
                dataPath = Path.Combine(dataPath, "My Documents");
            else return GetAllUsersPath();

            // The company level is created before the AppName level beneath it.
            dataPath = Path.Combine(dataPath, "Dalnonex");
            CreateDirectoryIfNotExist(dataPath);
            dataPath = Path.Combine(dataPath, AppName);
            CreateDirectoryIfNotExist(dataPath);
            // Adds the trailing separator so callers can append a file name, as with
            // GetAllUsersPath.
            dataPath += "\\";

            return dataPath;
        }

        public string InvoicePdfPath(string ksefNumber)
        {
            // The number goes into the name unchanged, unlike IssuedInvoiceXmlPath. The file is
            // not checked or created.
            return Path.Combine(AppDataPath, $"Faktura_{ksefNumber}.pdf");
        }

        public string IssuedInvoiceXmlPath(string invoiceNumber)
        {
            // Created here because nothing else creates this folder before the first save.
            CreateDirectoryIfNotExist(IssuedInvoicesPath);

            char[] invalidChars = Path.GetInvalidFileNameChars();
            // Each invalid file-name character becomes an underscore after trimming, so " A/1 "
            // becomes "A_1". A null number throws before any path is built.
            string safeInvoiceNumber = string.Join("_", invoiceNumber.Trim().Split(invalidChars));

            string baseFileName = $"e-Faktura_KSeF_{safeInvoiceNumber}";
            string path = Path.Combine(IssuedInvoicesPath, $"{baseFileName}.xml");

            // Numbering starts at 2. If "X.xml" exists the next try is "X_2.xml", then "X_3.xml",
            // until a free name is found.
            int suffix = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(IssuedInvoicesPath, $"{baseFileName}_{suffix}.xml");
                suffix++;
            }

            return path;
        }

        /// <summary>
        /// Deletes every file directly in PublicPath whatever its extension; subfolders are left
        /// alone. The first failure stops the loop, so later files stay, and the error is only
        /// written to the console.
        /// </summary>
        public void deletePublicFiles()
        {
            try
            {
                if (Directory.Exists(PublicPath))
                {
                    string[] files = Directory.GetFiles(PublicPath);
                    foreach (string file in files)
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        fileInfo.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cleanup error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes only .pdf and .xml files, matched case-insensitively, from AppDataPath and its
        /// Temp folder, without recursion. Files with other extensions are kept. A failure in the
        /// first folder skips cleanup of Temp.
        /// </summary>
        public void deleteAppDataFiles()
        {
            try
            {
                if (Directory.Exists(AppDataPath))
                {
                    string[] files = Directory.GetFiles(AppDataPath);
                    foreach (string file in files)
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        if (fileInfo.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
                            fileInfo.Extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                            fileInfo.Delete();
                    }
                }

                if (Directory.Exists(AppDataTempPath))
                {
                    string[] files = Directory.GetFiles(AppDataTempPath);
                    foreach (string file in files)
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        if (fileInfo.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
                            fileInfo.Extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                            fileInfo.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cleanup error occurred: " + ex.Message);
            }
        }

        public static async Task<string?> SelectedFile(List<string> patterns)
        {
            // Runs the picker with single selection. The result is null when the dialog is
            // cancelled or the chosen item has no local path.
            List<string> files = await SelectedFiles(patterns, false);
            return files.FirstOrDefault();
        }

        /// <summary>
        /// Patterns are glob strings such as "*.xml" and are shown as one filter. Cancelling yields
        /// an empty list.
        /// </summary>
        public static async Task<List<string>> SelectedFiles(List<string> patterns, bool allowMultiple = true)
        {
            // TopLevel.GetTopLevel returns null for a null window, so a missing lifetime or main
            // window ends in the exception below.
            var mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            var topLevel = TopLevel.GetTopLevel(mainWindow);

            if (topLevel == null)
            {
                throw new Exception("Failed to get top level while selecting file");
            }

            var storageProvider = topLevel.StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = allowMultiple ? "Wybierz pliki" : "Wybierz plik",
                AllowMultiple = allowMultiple,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Pliki")
                    {
                        Patterns = patterns
                    }
                }
            };

            var files = await storageProvider.OpenFilePickerAsync(options);

            // TryGetLocalPath gives null for items without a file-system path, and OfType<string>
            // drops those nulls.
            return files
                .Select(f => f.TryGetLocalPath())
                .OfType<string>()
                .ToList();
        }

        public static async Task<string?> SelectDirectory(string title)
        {
            var mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            var topLevel = TopLevel.GetTopLevel(mainWindow);

            if (topLevel == null)
            {
                throw new Exception("Failed to get top level while selecting folder");
            }

            var storageProvider = topLevel.StorageProvider;
            var options = new FolderPickerOpenOptions
            {
                Title = title,
                AllowMultiple = false
            };

            var folders = await storageProvider.OpenFolderPickerAsync(options);

            // An empty result means the dialog was cancelled.
            if (folders.Count == 0)
                return null;

            var folder = folders[0];
            // Path is a file URI; LocalPath turns it into an operating-system path.
            return folder.Path.LocalPath;
        }

        /// <summary>
        /// Opens a save dialog. It returns the chosen target path, or null on cancel, and writes
        /// nothing itself.
        /// </summary>
        public static async Task<string?> SelectSaveFilePath(string suggestedName,string extension,List<string> patterns)
        {
            // Same top-level lookup as SelectedFiles, with its own error message.
            var mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            var topLevel = TopLevel.GetTopLevel(mainWindow);

            if (topLevel == null)
            {
                throw new Exception("Failed to get top level while saving file");
            }

            var storageProvider = topLevel.StorageProvider;
            var options = new FilePickerSaveOptions
            {
                Title = "Wybierz folder do zapisu faktury",
                SuggestedFileName = suggestedName,
                DefaultExtension = extension,
                
                FileTypeChoices = new []
                {
                    new FilePickerFileType("Pliki " + extension)
                    {
                        Patterns = patterns
                    }
                }
            };

            var file = await storageProvider.SaveFilePickerAsync(options);

            // A cancelled dialog returns a null file, which becomes a null path.
            return file?.Path.LocalPath;
        }

        /// <summary>
        /// With one item it asks for a file name and writes there; with several it asks for a
        /// folder and writes each item as FileName.extension. Existing files are overwritten. The
        /// extension is joined with a dot, so it is expected without one.
        /// </summary>
        [Obsolete]
        public static async Task SaveDataToFileSystem(List<SaveItem> items, string extension, List<string> patterns)
        {
            // An empty list returns before any dialog opens.
            if (items.Count == 0) return;

            var mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            var topLevel = TopLevel.GetTopLevel(mainWindow);
            if (topLevel == null)
            {
                throw new Exception("Failed to get top level while saving files");
            }

            // If there is exactly one item → Save file picker
            if (items.Count == 1)
            {
                var item = items[0];
                var storageProvider = topLevel.StorageProvider;
                var options = new FilePickerSaveOptions
                {
                    Title = "Wybierz folder do zapisu faktury",
                    SuggestedFileName = item.FileName,
                    DefaultExtension = extension,
                    FileTypeChoices = new []
                    {
                        new FilePickerFileType("Pliki " + extension)
                        {
                            Patterns = patterns
                        }
                    }
                };

                var file = await storageProvider.SaveFilePickerAsync(options);
                // A null file means the user cancelled, so nothing is written.
                if (file != null)
                {
                    string fullPath = file.Path.LocalPath;
                    await File.WriteAllTextAsync(fullPath, item.Data);
                }
            }
            else
            {
                // If there are multiple items → Folder picker with single selection
                var storageProvider = topLevel.StorageProvider;
                var options = new FolderPickerOpenOptions
                {
                    Title = $"Wybierz folder do zapisu {items.Count} faktur",
                    AllowMultiple = false
                };

                var folders = await storageProvider.OpenFolderPickerAsync(options);
                // A cancelled folder dialog returns no folders, so nothing is written.
                if (folders.Count == 1)
                {
                    string selectedPath = folders[0].Path.LocalPath;
                    foreach (var item in items)
                    {
                        // For example, FileName "F1" and extension "xml" give "F1.xml" in the
                        // chosen folder.
                        string fullPath = Path.Combine(selectedPath, $"{item.FileName}.{extension}");
                        await File.WriteAllTextAsync(fullPath, item.Data);
                    }
                }
            }
        }
    }
}
