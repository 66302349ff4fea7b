/*
 * Tests two WinForms screens run on Mono's shared UI thread. ConfigForm's save imports the chosen
 * .reg scripts through regedit and writes settings2.ini, and AntiHackBox counts down before
 * starting a program. Ui closes message boxes on a timer while recording their text, and writes
 * the executable shell scripts that take the place of regedit and the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GameLauncher;
using LauncherTestHost;
using Xunit;

// The tests change the working directory and PATH, and share one UI thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LauncherForms.Tests;

static class Ui
{
    // Closes each message box as it opens and keeps its text (Mono's MessageBoxForm holds it in msgbox_text).
    public static System.Windows.Forms.Timer CloseMessageBoxes(List<string> shown)
    {
        // Checks every 50 ms on the UI thread; the caller disposes the timer to stop it.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                // Falls back to the form's Text when the field is missing.
                shown.Add((string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(box) ?? box.Text);
                box.Close();
            }
        };
        timer.Start();
        return timer;
    }

    // An executable shell script: Mono starts it for Process.Start, shell execute or not.
    public static string Script(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Waiting for chmod makes sure the script is executable before its path is returned.
        using (var chmod = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chmod", $"+x \"{path}\"") { UseShellExecute = false }))
            chmod.WaitForExit();
        return path;
    }
}

// ConfigForm reads Scripts\ and writes Updates\ beside the running exe (Application.StartupPath, under the test runner
// the xunit.console folder): the test puts its .reg files there and removes both folders again. regedit.exe is a
// script first on PATH that only records its arguments, so no registry is touched.
public class ConfigFormTests : IDisposable
{
    private static readonly string Scripts = Path.Combine(Application.StartupPath, "Scripts");
    private static readonly string Updates = Path.Combine(Application.StartupPath, "Updates");
    /// <summary>
    /// A private temp folder for the fake regedit and its log.
    /// </summary>
    private readonly string bin = Path.Combine(Path.GetTempPath(), "launcherforms-regedit-" + Guid.NewGuid().ToString("N"));
    private readonly string imported;
    /// <summary>
    /// PATH as it was before the test, put back by Dispose.
    /// </summary>
    private readonly string path = Environment.GetEnvironmentVariable("PATH");

    public ConfigFormTests()
    {
        // Calling Dispose first clears folders left by an earlier run before new ones are made.
        Dispose();
        Directory.CreateDirectory(Scripts);
        Directory.CreateDirectory(bin);
        imported = Path.Combine(bin, "imported.txt");
        // Each call of the fake regedit appends its arguments as one line to imported.txt.
        Ui.Script(Path.Combine(bin, "regedit.exe"), $"echo \"$*\" >> \"{imported}\"");
        // Putting bin first on PATH makes this regedit the one found.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", path);
        foreach (string dir in new[] { Scripts, Updates, bin })
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
    }

    private void Reg(params string[] names)
    {
        foreach (string name in names)
            File.WriteAllText(Path.Combine(Scripts, name), "Windows Registry Editor Version 5.00\r\n");
    }

    private string[] Imported(int count)
    {
        // Waits until at least count calls are recorded, then sorts them ordinally so the
        // assertion does not depend on call order.
        UiThread.Until(() => File.Exists(imported) && File.ReadAllLines(imported).Length >= count);
        return File.ReadAllLines(imported).OrderBy(l => l, StringComparer.Ordinal).ToArray();
    }

    private static T Find<T>(Form form, string text = null) where T : Control =>
        UiThread.All(form).OfType<T>().First(c => text == null || c.Text == text);

    private static List<string> Save(ConfigForm form)
    {
        var shown = new List<string>();
        // The message-box timer runs only around the click. DoEvents then handles whatever the
        // click queued.
        using (Ui.CloseMessageBoxes(shown))
            Find<Button>(form, "Salvar").PerformClick();
        Application.DoEvents();
        return shown;
    }

    [Fact]
    public void Save_ImportsTheChosenRegScripts_WritesSettings2Ini_AndTheNextFormReadsItBack()
    {
        // Four scripts, one for each choice made below.
        Reg("_window_mode.reg", "Sound&MusicOFF.reg", "LangEnglish.reg", "1280x1024.reg");

        List<string> shown = UiThread.Run(() =>
        {
            using (var form = new ConfigForm())
            {
                form.Show();
                var combos = UiThread.All(form).OfType<ComboBox>().ToList();
                // combos[0] is the resolution and combos[1] the language, in the order
                // UiThread.All lists them.
                combos[0].SelectedItem = "1280x1024";
                combos[1].SelectedItem = "English";
                Find<RadioButton>(form, "OFF").Checked = true;
                Find<RadioButton>(form, "Janela").Checked = true;
                return Save(form);
            }
        });

        Assert.Empty(shown);
        Assert.Equal(new[] { "[Display]", "Resolution=1280x1024", "Fullscreen=False", "", "[Sound]", "GameSound=False", "", "[Language]", "Language=English" },
            File.ReadAllLines(Path.Combine(Updates, "settings2.ini")));
        // Each script is imported once, as /s and its full path. Ordinal order puts the digit
        // first, then L, then S, with the underscore last.
        Assert.Equal(new[] { "1280x1024.reg", "LangEnglish.reg", "Sound&MusicOFF.reg", "_window_mode.reg" }.Select(n => "/s " + Path.Combine(Scripts, n)),
            Imported(4));

        // A new form that is never shown must restore all four choices from the ini.
        string[] reread = UiThread.Run(() =>
        {
            using (var form = new ConfigForm())
                return UiThread.All(form).OfType<ComboBox>().Select(c => c.Text)
                    .Concat(UiThread.All(form).OfType<RadioButton>().Where(r => r.Checked).Select(r => r.Text)).ToArray();
        });
        Assert.Equal(new[] { "1280x1024", "English", "OFF", "Janela" }, reread);
    }

    [Fact]
    public void Save_StopsAtTheFirstMissingScript_ShowsTheError_AndWritesNoSettings()
    {
        // No language script exists, so the save has to fail when it looks for LangPortugues.reg.
        Reg("_fullscreen_mode.reg", "Sound&MusicON.reg", "1920x1080.reg");

        var (shown, open) = UiThread.Run(() =>
        {
            using (var form = new ConfigForm())
            {
                form.Show();
                return (Save(form), form.Visible);
            }
        });

        // The form stays open after the error.
        Assert.True(open);
        Assert.Equal("Erro ao salvar configurações: Arquivo de registro de idioma não encontrado: " + Path.Combine(Scripts, "LangPortugues.reg"), Assert.Single(shown));
        Assert.False(File.Exists(Path.Combine(Updates, "settings2.ini")));
        // The sound and window-mode scripts were imported and the resolution script was not, so
        // the missing language script stopped the save between them.
        Assert.Equal(new[] { "Sound&MusicON.reg", "_fullscreen_mode.reg" }.Select(n => "/s " + Path.Combine(Scripts, n)), Imported(2));
        // The pause gives any late import time to appear; the count must still be two.
        System.Threading.Thread.Sleep(500);
        Assert.Equal(2, File.ReadAllLines(imported).Length);
    }
}

public class AntiHackBoxTests
{
    [Fact]
    public void StartCheck_RunsItsCountdown_ThenStartsTheGivenProgram_AndCloses()
    {
        string dir = Path.Combine(Path.GetTempPath(), "launcherforms-game-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string started = Path.Combine(dir, "started.txt");
        // The fake game only writes started.txt, which proves it was launched.
        string game = Ui.Script(Path.Combine(dir, "main.exe"), $"echo started > \"{started}\"");
        try
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            bool closed = UiThread.Run(() =>
            {
                var box = new AntiHackBox(game);
                box.StartCheck();
                // Application.Run returns once the box closes itself.
                Application.Run(box);
                return box.IsDisposed;
            });

            Assert.True(closed);
            // At least 4.5 s shows the countdown ran, and 30 s is the upper bound.
            Assert.InRange(clock.ElapsedMilliseconds, 4500, 30000);
            // The started program runs on its own, so its file is waited for.
            UiThread.Until(() => File.Exists(started));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
