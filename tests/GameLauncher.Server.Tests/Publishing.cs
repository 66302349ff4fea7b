/*
 * Holds two release file sets and the console steps that several tests need done before they check
 * what players see. ReleaseAsync builds a release folder with TestData.Release and drives the
 * publish page. KeyringAsync exports a signing request, signs it with the server's sign-keyring
 * command and publishes the result.
 */
using System.Text;
using GameLauncher.Modules.Admin.Publishing;
using GameLauncher.Modules.Admin.Signing;

namespace GameLauncher.Server.Tests;

/// <summary>Les publications que plusieurs tests supposent faites, par les pages de la console.</summary>
public static class Publishing
{
    /// <summary>
    /// V1 has three files. The 300 000-byte data/grand.bin holds i * 7 truncated to a byte.
    /// </summary>
    public static readonly Dictionary<string, byte[]> V1 = new()
    {
        ["MonJeu.exe"] = Encoding.UTF8.GetBytes("exe 1"),
        ["data/grand.bin"] = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray(),
        ["data/texte.txt"] = Encoding.UTF8.GetBytes("texte 1"),
    };

    /// <summary>
    /// V2 reuses the same grand.bin array and exe text and changes only texte.txt, so going from V1
    /// to V2 changes one file.
    /// </summary>
    public static readonly Dictionary<string, byte[]> V2 = new()
    {
        ["MonJeu.exe"] = Encoding.UTF8.GetBytes("exe 1"),
        ["data/grand.bin"] = V1["data/grand.bin"],
        ["data/texte.txt"] = Encoding.UTF8.GetBytes("texte 2"),
    };

    /// <summary>Page « Publier une version » : choisir le manifest du dossier, publier.</summary>
    public static async Task<PublishPanelViewModel> ReleaseAsync(AdminConsole console, string version, Dictionary<string, byte[]> files)
    {
        // Each version gets its own folder under the console directory, for example release-1.0.0.
        var manifest = TestData.Release(Path.Combine(console.Dir, "release-" + version), version, files, "Notes de la " + version);
        var panel = await console.OpenAsync<PublishPanelViewModel>("releases.publish");
        // The queued path answers the open-file dialog that ChooseCommand raises, so it has to be
        // enqueued before the command runs.
        console.Dialogs.OpenFiles.Enqueue(manifest);
        await panel.ChooseCommand.ExecuteAsync();
        Assert.True(panel.HasRelease, panel.ErrorMessage);
        await panel.PublishCommand.ExecuteAsync();
        Assert.Null(panel.ErrorMessage);
        // The status must name the version, for example Version 1.1.0.
        Assert.Contains($"Version {version}", panel.StatusMessage);
        return panel;
    }

    /// <summary>Page « Signature » : exporter la demande, la signer hors ligne (commande sign-keyring du
    /// stand-in, clé racine de test), publier le trousseau signé.</summary>
    public static async Task<SigningPanelViewModel> KeyringAsync(AdminConsole console)
    {
        var panel = await console.OpenAsync<SigningPanelViewModel>("signing");
        var request = Path.Combine(console.Dir, "keyring-request.json");
        var signed = Path.Combine(console.Dir, "keyring-signed.json");
        // As with opening, the save dialog's answer is queued before the export command asks for
        // it.
        console.Dialogs.SaveFiles.Enqueue(request);
        await panel.ExportRequestCommand.ExecuteAsync();
        Assert.True(File.Exists(request), panel.ErrorMessage);
        // sign-keyring runs in-process through the server's Main, turning the request file into
        // the signed file; 0 means success.
        Assert.Equal(0, LauncherApiServer.Server.Main(["sign-keyring", request, signed]));
        console.Dialogs.OpenFiles.Enqueue(signed);
        await panel.PublishSignedCommand.ExecuteAsync();
        Assert.Null(panel.ErrorMessage);
        return panel;
    }
}
