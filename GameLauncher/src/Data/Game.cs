using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace GameLauncher.Data
{
    // Jede Game-Instanz repräsentiert ein Spiel.
    // Es enthält:
    //   - Name, Cover-Name, Image-Liste
    //   - Description
    //   - Eine Version (Standard: "Not Downloaded")
    //   - Ein Dictionary<string, BitmapImage> für bereits geladene Bilder
    class Game
    {
        public string Name { get; }
        public string Cover { get; }
        public List<string> Images { get; }
        public string Description { get; }
        public string Version { get; set; }

        // Cache für bereits geladene Bilder
        public Dictionary<string, BitmapImage> CachedImages { get; } = new();

        // Lokaler Basis-Pfad für die Spieldateien
        private static readonly string RootDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameFiles");
        public Game(string name, string cover, List<string> images, string description, string version = "Not Downloaded")
        {
            Name = name;
            Cover = cover;
            Images = images;
            Description = description;
            Version = version;
        }

        public string SetupDir => Path.Combine(RootDir, Name);
        public string ZipFilePath => Path.Combine(SetupDir, Name + ".zip");
        public string LocalVersionFile => Path.Combine(SetupDir, "Data", "version.txt");

        // Hilfs-Properties, um die vollständigen remote URLs zu erhalten

        // Basis-URL: Raw-Verzeichnis im GitHub-Repo
        private string BaseGitRaw => "https://raw.githubusercontent.com/Jalvedor/GameLauncherGames/main/LauncherGames/" + Name;

        /// <summary>
        /// Komplette URL zur ZIP-Datei für dieses Spiel.
        /// </summary>
        public string RemoteZipUrl => $"{BaseGitRaw}/{Name}.zip";

        /// <summary>
        /// Komplette URL zur version.txt‐Datei.
        /// </summary>
        public string RemoteVersionUrl => $"{BaseGitRaw}/Data/version.txt";

        /// <summary>
        /// Liefert alle vollständigen URLs zu den Bildern (Reihenfolge wie in Images-Liste).
        /// </summary>
        public IEnumerable<string> RemoteImageUrls =>
            Images.Select((_, idx) => $"{BaseGitRaw}/Data/images/image{idx}.png");

        // Hilfsmethode: Erstellt aus einem Spielnamen die Basis-URL (ohne "/images/…")
        public static string BuildBaseGitRaw(string name)
        {
            return "https://raw.githubusercontent.com/Jalvedor/GameLauncherGames/main/LauncherGames/" + name;
        }
    }
}
