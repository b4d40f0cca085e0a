/*
 * Downloads either a single file or a repository's zip archive into a target folder, showing
 * download progress, then closes itself. The constructor only stores its arguments, and
 * Window_Loaded does all the work when the window loads. It passes the transfer to DownloadFile
 * and, for repositories, passes the temporary zip to ExtractZipFileWithoutTopFolder and deletes it
 * afterwards. Success or failure is shown in a message box before the window closes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace Ashita4Launcher
{
    public partial class InstallProgressWindow : Window
    {
        private string url;
        private string targetFolder;
        /// <summary>
        /// True when url is one file; false when it is a repository address, whose archive is
        /// downloaded and extracted.
        /// </summary>
        private bool isFile;

        public InstallProgressWindow(string url, string targetFolder, bool isFile)
        {
            InitializeComponent();
            this.url = url;
            this.targetFolder = targetFolder;
            this.isFile = isFile;
        }

        /// <summary>
        /// An exception from folder creation, download or extraction is caught and reported here,
        /// and the window closes after either outcome.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Directory.CreateDirectory(targetFolder);
                if (isFile)
                {
                    string filePath = Path.Combine(targetFolder, Path.GetFileName(new Uri(url).LocalPath));
                    await DownloadFile(url, filePath);
                }
                else
                {
                    // GetTempFileName creates an empty file, which DownloadFile later replaces
                    // through File.Create.
                    string zipFilePath = Path.GetTempFileName();
                    try
                    {
                        // HEAD is the repository's default branch.
                        await DownloadFile(url + "/archive/HEAD.zip", zipFilePath);
                        txtStatus.Text = "Extracting...";
                        ExtractZipFileWithoutTopFolder(zipFilePath);
                    }
                    finally
                    {
                        // The temporary zip is deleted whether the download or extraction
                        // succeeded or threw.
                        File.Delete(zipFilePath);
                    }
                }
                MessageBox.Show("Installed to " + targetFolder);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error installing from " + url + ": " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            this.Close();
        }

        private async Task DownloadFile(string fileUrl, string filePath)
        {
            // ResponseHeadersRead returns once the headers arrive, so ContentLength is known
            // before the body is streamed to disk in 81920-byte chunks.
            using (var client = new HttpClient())
            using (var response = await client.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                long? totalBytes = response.Content.Headers.ContentLength;
                // Without a Content-Length header, the bar shows indeterminate activity instead of
                // a percentage.
                progressBar.IsIndeterminate = totalBytes == null;

                using (var source = await response.Content.ReadAsStreamAsync())
                using (var target = File.Create(filePath))
                {
                    var buffer = new byte[81920];
                    long bytesRead = 0;
                    int count;
                    while ((count = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, count);
                        bytesRead += count;
                        // The bar takes a percentage; for example, 40000 of 160000 bytes gives 25.
                        if (totalBytes != null)
                            progressBar.Value = bytesRead * 100.0 / totalBytes.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Repository archives hold one top folder; its contents go straight into targetFolder,
        /// overwriting files already there.
        /// </summary>
        private void ExtractZipFileWithoutTopFolder(string zipFilePath)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Everything up to the first slash is dropped, so "repo-main/src/a.cs" becomes
                    // "src/a.cs". The entry "repo-main/" becomes empty and is skipped, and a name
                    // with no slash is kept whole, since IndexOf returns -1.
                    string relativePath = entry.FullName.Substring(entry.FullName.IndexOf('/') + 1);
                    if (relativePath.Length == 0)
                        continue;

                    string destination = Path.Combine(targetFolder, relativePath);
                    if (relativePath.EndsWith("/"))
                    {
                        Directory.CreateDirectory(destination);
                    }
                    else
                    {
                        // Parent folders are created here because an archive need not list a
                        // directory entry before its files.
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        entry.ExtractToFile(destination, true);
                    }
                }
            }
        }
    }
}
