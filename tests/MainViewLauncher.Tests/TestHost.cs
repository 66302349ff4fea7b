using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GameLauncher;
using GameLauncher.Src.Core;
using Microsoft.Win32;

namespace MainViewLauncher.Tests;

// Copies of this exe stand in for ROInstaller.exe, ROLauncherInstaller.exe and ro_win.exe: each logs its name and
// working directory. The client installer waits for the test's go, then writes version 1.0.1 into the install folder
// it finds in the registry.
static class StandIn
{
    public const string LogVariable = "MAINVIEW_TEST_LOG";

    static void Main()
    {
        string log = Environment.GetEnvironmentVariable(LogVariable);
        string name = Path.GetFileName(typeof(StandIn).Assembly.Location);
        File.AppendAllText(log, name + " " + Environment.CurrentDirectory + "\n");
        if (name != "ROInstaller.exe")
            return;
        for (int i = 0; i < 600 && !File.Exists(log + ".go"); i++)
            Thread.Sleep(50);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\RENRELOR\RO_win"))
            File.WriteAllText(Path.Combine((string)key.GetValue("Path"), "appVer.txt"), "1.0.1");
    }
}

// The launcher asks http://na-cdn.game.example/...; the test points the default proxy (what http_proxy sets under
// Mono) at this server on 127.0.0.1, which answers those absolute-URI requests from Files by URL path.
sealed class CdnServer : IDisposable
{
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly List<string> Requests = new List<string>();

    public CdnServer()
    {
        listener.Start();
        WebRequest.DefaultWebProxy = new WebProxy(Url);
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    public string Url => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";

    // A proxy address with nothing behind it.
    public static string Unreachable()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string target = reader.ReadLine()?.Split(' ')[1] ?? "/";
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
            string path = new Uri(new Uri("http://cdn/"), target).AbsolutePath;
            lock (Requests) Requests.Add(path);
            bool found = Files.TryGetValue(path, out byte[] body);
            body ??= new byte[0];
            byte[] head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
    }

    public void Dispose() => listener.Stop();
}

// Runs the launcher's own start (Program.Main: Application.Run(new MainView())) and reaches its controls through
// Invoke. Every run uses the same STA thread: Mono's WindowsFormsSynchronizationContext posts await continuations
// to the first thread that made a window.
sealed class LauncherRun : IDisposable
{
    private static readonly BlockingCollection<Action> UiThreadWork = new BlockingCollection<Action>();
    public static readonly int UiThreadId;
    private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
    private Exception failure;
    public readonly MainView View;

    static LauncherRun()
    {
        var thread = new Thread(() => { foreach (Action work in UiThreadWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        UiThreadId = thread.ManagedThreadId;
    }

    public LauncherRun()
    {
        UiThreadWork.Add(() =>
        {
            try { typeof(MainView).Assembly.EntryPoint.Invoke(null, null); }
            catch (Exception x) { failure = x; }
            finally { ended.Set(); }
        });
        Wait(() => Application.OpenForms.OfType<MainView>().Any(f => f.IsHandleCreated));
        View = Application.OpenForms.OfType<MainView>().First();
    }

    // LauncherManager is a process-wide singleton: drop the handlers of earlier runs, as a new process would start.
    public static void ForgetEarlierViews()
    {
        foreach (FieldInfo field in typeof(LauncherManager).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                field.SetValue(LauncherManager.Instance, null);
    }

    public T Ui<T>(Func<T> read) => (T)View.Invoke(read);

    public string Text(string control) => Ui(() => View.Controls.Find(control, true)[0].Text);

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

    public void Dispose()
    {
        if (!ended.IsSet)
        {
            View.BeginInvoke((Action)Application.Exit);
            ended.Wait(5000);
        }
    }
}
