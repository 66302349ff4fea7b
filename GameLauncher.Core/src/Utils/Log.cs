using System.Diagnostics;
using System.Text;

namespace GameLauncher.Core.Utils;

/// <summary>
/// Journal du launcher : une ligne par message, horodatée, dans <c>launcher.log</c>. Sûr entre
/// threads et ne lève jamais d'exception : un journal en panne ne doit rien bloquer.
/// </summary>
public static class Log
{
    /// <summary>Au-delà de cette taille, le journal est renommé et un nouveau commence.</summary>
    private const long MaxFileBytes = 5L * 1024 * 1024;

    /// <summary>Nombre d'anciens journaux gardés (launcher.1.log … launcher.3.log).</summary>
    private const int KeptFiles = 3;

    private static readonly object Gate = new();
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);
    private static long _size;

    /// <summary>Fichier du journal ; <c>null</c> tant que <see cref="Initialize"/> n'a pas été appelé.</summary>
    public static string? FilePath { get; private set; }

    /// <summary>Écrit désormais le journal dans <paramref name="directory"/> (créé au besoin).</summary>
    public static void Initialize(string directory)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, "launcher.log");
                _size = File.Exists(path) ? new FileInfo(path).Length : 0;
                FilePath = path;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                Debug.WriteLine($"Journal impossible dans {directory} : {ex.Message}");
            }
        }
    }

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message) => Write("WARN", message, null);

    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        if (exception is not null)
            line += Environment.NewLine + exception;
        Debug.WriteLine(line);

        lock (Gate)
        {
            if (FilePath is null) return;
            try
            {
                var bytes = Utf8.GetBytes(line + Environment.NewLine);
                if (_size + bytes.Length > MaxFileBytes)
                    Rotate(FilePath);
                using (var stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    stream.Write(bytes, 0, bytes.Length);
                _size += bytes.Length;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Écriture du journal impossible : {ex.Message}");
            }
        }
    }

    /// <summary>launcher.log devient launcher.1.log, launcher.1.log devient launcher.2.log, etc.</summary>
    private static void Rotate(string path)
    {
        string Numbered(int n) => Path.ChangeExtension(path, $".{n}.log");
        _size = 0;
        try
        {
            File.Delete(Numbered(KeptFiles));
            for (var n = KeptFiles - 1; n >= 1; n--)
                if (File.Exists(Numbered(n)))
                    File.Move(Numbered(n), Numbered(n + 1));
            if (File.Exists(path))
                File.Move(path, Numbered(1));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Fichier verrouillé (éditeur ouvert…) : on continue d'écrire dans le même.
            Debug.WriteLine($"Rotation du journal impossible : {ex.Message}");
        }
    }
}
