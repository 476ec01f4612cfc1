/*
 * Stops the Windows service, then sends a HEAD request for the update archive and compares its
 * Last-Modified date with the LastUpdate stored in the settings file. When the server copy is
 * newer, it downloads the zip to the temp folder and extracts it over the executable's directory.
 * It then saves the current time as LastUpdate. Any exception is logged and swallowed, and the
 * temp zip is deleted either way. The service is started again whether or not the update ran or
 * failed.
 */
using System;
using System.Reflection;
using System.IO;
using Ged.WindowsServiceHelper;
using Ged.WindowsService;
using System.Threading.Tasks;
using System.IO.Compression;
using Ged.WindowsService.GUI;
using System.Net;

namespace Ged.Updater
{
    class Program
    {
        static string settingsFile = "RENDATO.settings.txt";
        /// <summary>
        /// Read from the "updateUrl" app setting, falling back to the built-in address when the key
        /// is absent.
        /// </summary>
        static string updateUrl = System.Configuration.ConfigurationManager.AppSettings["updateUrl"] ?? @"https://apps.rendato.example/Windows/Update.zip";

        static void Main(string[] args)
        {
            // Main is synchronous, so Wait blocks until Run finishes; otherwise the process would
            // exit mid-update.
            Run().Wait();
        }

        static async Task Run()
        {
            Tools Log = new Tools();
            Log.LogMessageToFile("Trying to stop service");
            // The result is ignored, so the two-second delay happens whether the stop succeeded or
            // timed out after one second.
            ServiceHelper.StopService(1000);
            await Task.Delay(TimeSpan.FromSeconds(2));

            string tempPath = Path.Combine(Path.GetTempPath(), "rendato.zip");

            // Deleting first matters because File.OpenWrite does not truncate, so a longer
            // leftover file would keep trailing bytes after the new download.
            if (File.Exists(tempPath)) {
                File.Delete(tempPath);
            }

            try
            {
                parametres param= parametres.ReadFromXmlFile<parametres>(settingsFile);
                // A settings file with no LastUpdate means never updated, so MinValue makes any
                // server date count as newer.
                DateTime lastUpdate= param.LastUpdate ?? DateTime.MinValue;

                WebRequest webRequest = WebRequest.Create(updateUrl);
                // HEAD returns headers only, so Last-Modified is read without downloading the
                // archive.
                webRequest.Method = "HEAD";

                var response = await webRequest.GetResponseAsync();
                DateTime lastModified = ((HttpWebResponse)response).LastModified;
                response.Close();
                if (lastModified > lastUpdate)
                {
                    Log.LogMessageToFile("Downloading update");
                    // CodeBase is a file URI; LocalPath turns it into a filesystem path, and the
                    // next line keeps only its folder.
                    String exeDirectory = new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath;
                    exeDirectory = Path.GetDirectoryName(exeDirectory);

                    using (Stream source = (await WebRequest.Create(updateUrl).GetResponseAsync()).GetResponseStream())
                    using (var file = File.OpenWrite(tempPath)) {
                        source.CopyTo(file);
                    }

                    string baseDirectory = Path.GetFullPath(exeDirectory);
                    // The trailing separator stops the prefix check from accepting a sibling: with
                    // base C:\app, a resolved C:\app2\x.dll would otherwise pass.
                    if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        baseDirectory += Path.DirectorySeparatorChar;
                    }

                    using (ZipArchive archive = ZipFile.OpenRead(tempPath))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // GetFullPath resolves ".." segments, so an entry named ..\x.dll lands
                            // outside the base and is rejected below.
                            string destinationPath = Path.GetFullPath(Path.Combine(baseDirectory, entry.FullName));
                            if (!destinationPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new IOException("Entry is outside the target directory: " + entry.FullName);
                            }
                            // Creates the entry's folder, or the folder that a folder entry stands for.
                            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                            // Folder entries have an empty Name, so only the folder above is
                            // created for them.
                            if (entry.Name.Length > 0)
                            {
                                entry.ExtractToFile(destinationPath, true);
                            }
                        }
                    }

                    // Stored as local time, matching the local time HttpWebResponse.LastModified
                    // returns, so the next comparison is like for like.
                    param.LastUpdate = DateTime.Now;
                    parametres.WriteToXmlFile<parametres>(settingsFile, param);
                }
            } catch (Exception e)
            {
                // LastUpdate is not saved on failure, so the next run tries the update again.
                Log.LogMessageToFile("Error : " + e.Message);
            } finally
            {
                if (File.Exists(tempPath)) {
                    File.Delete(tempPath);
                }
            }

            Log.LogMessageToFile("Trying to start service");
            ServiceHelper.StartService(1000);
        }
    }
}
