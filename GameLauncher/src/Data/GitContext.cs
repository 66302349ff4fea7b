/*
 * Wraps HTTP access to raw file URLs and the removal of an installed game folder. All methods are
 * static and share one HttpClient that the static constructor creates with a user-agent header.
 * The read methods catch every failure, log it to the console and return null, so callers must
 * check for null. DownloadFileAsync instead shows a message box and rethrows. UninstallGameFolder
 * rebuilds the same GameFiles path under the application base directory that Game.SetupDir uses,
 * deletes the zip and the folder, and reports the outcome in a message box.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace GameLauncher.Data
{
    public class GitContext
    {
        // Ein einzelnes HttpClient-Objekt für alle Requests (wiederverwendbar)
        private static readonly HttpClient _httpClient;

        static GitContext()
        {
            // The static constructor runs once before the first use, so every request reuses this
            // client and its default headers.
            _httpClient = new HttpClient();
            // User-Agent setzen
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("GameLauncher/1.0");
        }

        // -----------------------
        // Text-Datei: Gesamten Inhalt asynchron lesen
        // -----------------------
        public static async Task<string?> ReadTextFileAsync(string rawUrl)
        {
            try
            {
                // A network error or a non-success status code makes GetStringAsync throw, and the
                // catch below turns that into null.
                return await _httpClient.GetStringAsync(rawUrl);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Fehler beim Lesen der Textdatei von {rawUrl}: {ex.Message}");
                return null;
            }
        }

        // -----------------------
        // Binär-Datei: Byte-Array asynchron lesen
        // -----------------------
        public static async Task<byte[]?> ReadBinaryFileAsync(string rawUrl)
        {
            try
            {
                // The whole body is buffered in memory, which suits small files such as images;
                // large archives go through DownloadFileAsync instead.
                return await _httpClient.GetByteArrayAsync(rawUrl);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Fehler beim Lesen der Binärdatei von {rawUrl}: {ex.Message}");
                return null;
            }
        }

        // -----------------------
        // Datei herunterladen und lokal speichern (z.B. für ZIPs mit Fortschrittsanzeige)
        // -----------------------
        public static async Task DownloadFileAsync(string rawUrl, string localPath, IProgress<double>? progress = null)
        {
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed in chunks below rather than buffered whole.
                using (HttpResponseMessage response = await _httpClient.GetAsync(rawUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A failed status throws here, before the directory or the target file is
                    // created, so a failed request leaves no empty file behind.
                    response.EnsureSuccessStatusCode();

                    // Content‐Länge ermitteln, falls sie angegeben ist
                    long totalBytes = response.Content.Headers.ContentLength ?? -1L;

                    // Zielverzeichnis sicherstellen
                    string? dir = Path.GetDirectoryName(localPath);
                    // GetDirectoryName gives null or empty for a bare file name, and then the file
                    // is written relative to the current directory.
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                    using (FileStream fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        var buffer = new byte[8192];
                        long totalRead = 0;
                        int read;

                        // ReadAsync returns 0 only at the end of the stream, which ends the loop.
                        while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, read);
                            totalRead += read;

                            // Wenn die Länge bekannt ist, Fortschritt melden:
                            if (totalBytes != -1 && progress != null)
                            {
                                // For example, 4096 bytes read of 16384 gives 25.0. If the server
                                // sends no length, totalBytes stays -1 and no progress is
                                // reported.
                                double pct = (double)totalRead / totalBytes * 100.0;
                                progress.Report(pct);
                            }
                        }
                    }
                }

                Console.WriteLine($"Datei heruntergeladen nach: {localPath}");
            }
            catch (Exception ex)
            {
                // Callers still receive the original exception after the user has seen the
                // message.
                MessageBox.Show($"Fehler beim Herunterladen von {rawUrl}: {ex.Message}");
                throw;
            }
        }

        // -----------------------
        // Hilfs­methode: Nur die erste Zeile einer Text­datei lesen
        // (z. B. um die Versionsnummer aus version.txt zu ziehen)
        // -----------------------
        public static async Task<string?> ReadTextFileFirstLineAsync(string rawUrl)
        {
            try
            {
                // Only the first line is read before the stream is disposed.
                using (Stream stream = await _httpClient.GetStreamAsync(rawUrl))
                using (StreamReader reader = new StreamReader(stream))
                {
                    // ReadLineAsync yields null for an empty body, so null here can mean an empty
                    // file as well as a failure.
                    string? firstLine = await reader.ReadLineAsync();
                    return firstLine;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Fehler beim Lesen der ersten Zeile von {rawUrl}: {ex.Message}");
                return null;
            }
        }

        public static void UninstallGameFolder(string gameName)
        {
            // 1) Basispfad im Programm-Ordner (z. B. ...\GameFiles)
            string rootDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameFiles");

            // 2) Pfad zum spezifischen Spiel-Ordner (z. B. GameFiles\MyGame)
            string gameDir = Path.Combine(rootDir, gameName);

            // 3) Pfad zur ZIP-Datei, die beim Setup extrahiert wurde
            string zipPath = Path.Combine(gameDir, gameName + ".zip");

            // This records whether the zip or the folder existed, which decides between the
            // success message and the not-found warning.
            bool didSomething = false;

            try
            {
                // 4) ZIP-Datei löschen, falls vorhanden
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                    didSomething = true;
                }

                // 5) Danach den gesamten Ordner löschen (rekursiv)
                if (Directory.Exists(gameDir))
                {
                    // With recursive set to true, all subfolders are removed as well. Without it,
                    // deleting a non-empty folder throws.
                    Directory.Delete(gameDir, recursive: true);
                    didSomething = true;
                }

                if (didSomething)
                {
                    MessageBox.Show(
                        $"'{gameName}' wurde erfolgreich deinstalliert.",
                        "Deinstallation abgeschlossen",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(
                        $"Keine Installation für '{gameName}' gefunden.",
                        "Deinstallation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // A locked or in-use file ends up here, and anything already deleted stays
                // deleted, so the uninstall can be partial.
                MessageBox.Show(
                    $"Fehler beim Deinstallieren: {ex.Message}",
                    "Fehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

    }
}
