using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GameLauncher;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace GersangLauncher.Tests
{
    // The FTP stand-in (stubs/GersangFtp/ftpserver.py on Debian's pyftpdlib) serving Root on 127.0.0.1.
    sealed class FtpServer : IDisposable
    {
        public const string User = "patch", Password = "patch";
        public readonly string Root = Temp.Dir();
        private readonly Process process;
        public readonly int Port;

        public FtpServer()
        {
            string script = Temp.RepoFile("stubs/GersangFtp/ftpserver.py");
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"\"{script}\" -d \"{Root}\" -p 0 -u {User} -P {Password}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            Port = int.Parse(process.StandardOutput.ReadLine());
        }

        public string Url => $"ftp://127.0.0.1:{Port}/";

        public void Put(string name, params (string Entry, string Text)[] entries)
        {
            using (var zip = ZipFile.Open(Path.Combine(Root, name), ZipArchiveMode.Create))
                foreach (var (entry, text) in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(entry).Open()))
                        w.Write(text);
        }

        // An address with nothing listening.
        public static string Unreachable()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"ftp://127.0.0.1:{port}/";
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    static class Temp
    {
        public static string Dir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gersang-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string RepoFile(string relative)
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, relative)))
                    return Path.Combine(dir.FullName, relative);
            throw new FileNotFoundException(relative);
        }
    }

    // Runs the launcher's own start (Program.Main → Application.Run(new GersangLauncher())) on one STA thread
    // shared by every run: Mono posts the form's await continuations to the first thread that made a window.
    sealed class LauncherRun : IDisposable
    {
        private static readonly BlockingCollection<Action> UiThreadWork = new BlockingCollection<Action>();
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        private Exception failure;
        public readonly Form Form;

        static LauncherRun()
        {
            var thread = new Thread(() => { foreach (Action work in UiThreadWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public LauncherRun()
        {
            UiThreadWork.Add(() =>
            {
                try { typeof(GameLauncher.GersangLauncher).Assembly.EntryPoint.Invoke(null, null); }
                catch (Exception x) { failure = x; }
                finally { ended.Set(); }
            });
            Until(() => Application.OpenForms.OfType<GameLauncher.GersangLauncher>().Any(f => f.IsHandleCreated));
            Form = Application.OpenForms.OfType<GameLauncher.GersangLauncher>().First();
        }

        public T Ui<T>(Func<T> read) => (T)Form.Invoke(read);

        public Control Control(string field) =>
            (Control)typeof(GameLauncher.GersangLauncher).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public string Text(string field) => Ui(() => Control(field).Text);

        public bool Enabled(string field) => Ui(() => Control(field).Enabled);

        public void Click(string field) => Form.BeginInvoke((Action)(() => ((Button)Control(field)).PerformClick()));

        // Message boxes open over the launcher: their count, then closing them.
        public int Dialogs => Ui(() => Application.OpenForms.Cast<Form>().Count(f => f != Form));

        public void CloseDialogs() => Ui(() =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList())
                f.Close();
            return 0;
        });

        public bool Exited(int ms = 30000) => ended.Wait(ms);

        public void Wait(Func<bool> condition) =>
            Until(() => failure == null ? condition() : throw new Exception("the launcher failed", failure));

        public static void Until(Func<bool> condition, int ms = 30000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        // Closes without the exit prompt: the path the form takes once exit is confirmed.
        public void Dispose()
        {
            if (ended.IsSet)
                return;
            CloseDialogs();
            var type = typeof(GameLauncher.GersangLauncher);
            type.GetField("b_Exit", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            ((ManualResetEvent)type.GetField("m_Event", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form)).Set();
            // An Exit that lands in a closing message box's own loop ends only that loop: ask again.
            for (int i = 0; i < 60 && !ended.IsSet; i++)
            {
                try { Form.BeginInvoke((Action)Application.Exit); }
                catch (InvalidOperationException) { }
                ended.Wait(500);
            }
        }
    }

    // Runs the install test after the others (see GersangLauncherTests).
    public class InstallLast : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.Name.StartsWith("Down_Fetches")).ThenBy(t => t.TestMethod.Method.Name);
    }
}
