using System.Globalization;

namespace GameLauncher.Core.Utils;

/// <summary>Mise en forme française des tailles, débits et pluriels.</summary>
public static class Format
{
    public static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("fr-FR");

    private static readonly string[] Units = { "o", "Ko", "Mo", "Go", "To" };

    /// <summary>Taille lisible : « 512 o », « 1,5 Ko », « 150 Mo » ; « ? » si négative.</summary>
    public static string Bytes(long bytes)
    {
        if (bytes < 0) return "?";
        var size = (double)bytes;
        var index = 0;
        while (size >= 1024 && index < Units.Length - 1)
        {
            size /= 1024;
            index++;
        }
        return index == 0
            ? $"{bytes} o"
            : size.ToString(size >= 100 ? "0" : "0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " " + Units[index];
    }

    /// <summary>Débit lisible : « 2,3 Mo/s ».</summary>
    public static string Speed(double bytesPerSecond) => Bytes((long)Math.Max(0, bytesPerSecond)) + "/s";

    /// <summary>Nombre suivi du mot accordé : « 1 fichier », « 3 fichiers » (0 et 1 au singulier).</summary>
    public static string Plural(int count, string singular, string plural)
        => $"{count} {(Math.Abs(count) <= 1 ? singular : plural)}";
}
