using System;
using System.IO;
using System.IO.Compression;

namespace GameLauncher.Data
{
    internal static class ZipHelper
    {
        /// <summary>
        /// Entpackt die angegebene ZIP-Datei nach `extractToDirectory`.
        /// Vorhandene Dateien werden ggf. überschrieben.
        /// </summary>
        /// <param name="zipPath">Pfad zur ZIP-Datei.</param>
        /// <param name="extractToDirectory">Zielordner (muss existieren oder wird erstellt).</param>
        public static void ExtractZip(string zipPath, string extractToDirectory)
        {
            if (!File.Exists(zipPath))
                throw new FileNotFoundException("Die ZIP-Datei wurde nicht gefunden.", zipPath);

            // Sicherstellen, dass der Zielordner existiert
            Directory.CreateDirectory(extractToDirectory);

            // true = bestehende Dateien überschreiben
            ZipFile.ExtractToDirectory(zipPath, extractToDirectory, true);
            Console.WriteLine($"ZIP-Datei entpackt nach: {extractToDirectory}");
        }
    }
}
