using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GameLauncher;

namespace MainFormLauncher.Tests;

// The launcher asks http://updates.example/updates/...: http_proxy (read by Mono's HttpClient when the form makes it)
// points at this server on 127.0.0.1, which answers those absolute-URI requests from Files by URL path.
sealed class UpdateServer : IDisposable
{
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly List<string> Requests = new List<string>();

    public UpdateServer()
    {
        listener.Start();
        Environment.SetEnvironmentVariable("http_proxy", Url);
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
            string path = target.StartsWith("/") ? target : new Uri(target).AbsolutePath;
            lock (Requests) Requests.Add(path);
            bool found = Files.TryGetValue(path, out byte[] body);
            body ??= new byte[0];
            byte[] head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
    }

    public static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using (var ms = new MemoryStream())
        {
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var (name, data) in entries)
                    using (Stream s = zip.CreateEntry(name).Open())
                        s.Write(data, 0, data.Length);
            return ms.ToArray();
        }
    }

    public void Dispose() => listener.Stop();
}

// Runs the launcher's own start (Program.Main: ApplicationConfiguration.Initialize, Application.Run(new MainForm()))
// and reaches its controls through Invoke. Every run uses the same STA thread: Mono's WindowsFormsSynchronizationContext
// posts the form's await continuations to the first thread that made a window.
sealed class LauncherRun : IDisposable
{
    private static readonly BlockingCollection<Action> UiThreadWork = new BlockingCollection<Action>();
    private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
    private Exception failure;
    public readonly MainForm Form;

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
            try { typeof(MainForm).Assembly.EntryPoint.Invoke(null, null); }
            catch (Exception x) { failure = x; }
            finally { ended.Set(); }
        });
        Wait(() => Application.OpenForms.OfType<MainForm>().Any(f => f.IsHandleCreated));
        Form = Application.OpenForms.OfType<MainForm>().First();
    }

    public T Ui<T>(Func<T> read) => (T)Form.Invoke(read);

    public Control Find(string nameOrText) => Ui(() => All(Form).First(c => c.Name == nameOrText || c.Text == nameOrText));

    public string Status => Ui(() => Find("lblStatus").Text);

    public void Click(string nameOrText) => Ui(() => { ((Button)Find(nameOrText)).PerformClick(); return 0; });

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

    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public void Dispose()
    {
        if (!ended.IsSet)
        {
            Form.BeginInvoke((Action)Application.Exit);
            ended.Wait(5000);
        }
    }
}
