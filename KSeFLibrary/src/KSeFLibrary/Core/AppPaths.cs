using System;
using System.IO;

namespace KSeFLibrary.Core
{
    public class AppPaths
    {
        /// <summary>
        /// Returns, and creates if needed, a per-application folder under the shared all-users
        /// Documents folder.
        /// </summary>
        public static string GetAllUserDocumentsPath(string appName)
        {
            // Get the common shared documents folder (all users)
            string commonDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);

            // Fallback if CommonDocuments is not available
            if (string.IsNullOrEmpty(commonDocumentsPath))
            {
                // Alternative: try PUBLIC environment variable
                string publicPath = Environment.GetEnvironmentVariable("PUBLIC");
                // If neither CommonDocuments nor PUBLIC is set, no path can be built and the call
                // throws.
                if (!string.IsNullOrEmpty(publicPath))
                {
                    commonDocumentsPath = Path.Combine(publicPath, "Documents");
                }
                else
                {
                    throw new InvalidOperationException("Nie można ustalić ścieżki do wspólnego folderu dokumentów.");
                }
            }

            // Combine with your application name
            string appFolder = Path.Combine(commonDocumentsPath, "Dalnonex", appName);

            // Create directory if it does not exist
            Directory.CreateDirectory(appFolder);

            return appFolder;
        }
    }
}
