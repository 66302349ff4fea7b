using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// Shared by the net48 test projects (each links this file).
namespace LauncherTestHost;

// Serves Files by URL path on 127.0.0.1, also the absolute-URI requests it gets as a proxy; anything else is a 404.
sealed class FileServer : IDisposable
{
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly List<string> Requests = new List<string>();

    public FileServer()
    {
        listener.Start();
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

    // An address with nothing listening.
    public static string Unreachable(string scheme = "http")
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"{scheme}://127.0.0.1:{port}/";
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string target = reader.ReadLine()?.Split(' ')[1] ?? "/";
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
            string path = new Uri(new Uri("http://host/"), target).AbsolutePath;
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

// Every window lives on this one STA thread: Mono posts a form's await continuations, and ticks its timers,
// on the first thread that made a window.
static class UiThread
{
    private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
    public static readonly int Id;

    static UiThread()
    {
        var thread = new Thread(() => { foreach (Action work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Id = thread.ManagedThreadId;
    }

    public static Task<T> Start<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>();
        Work.Add(() => { try { done.SetResult(work()); } catch (Exception x) { done.SetException(x); } });
        return done.Task;
    }

    public static T Run<T>(Func<T> work)
    {
        Task<T> task = Start(work);
        return task.Wait(60000) ? task.Result : throw new TimeoutException();
    }

    public static void Until(Func<bool> condition, int ms = 30000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            Thread.Sleep(50);
        }
    }

    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}

// Runs a launcher's own start (its Program.Main) on the UI thread and reaches its window through Invoke.
sealed class LauncherRun<TForm> : IDisposable where TForm : Form
{
    private readonly Task<object> ended = UiThread.Start(() => typeof(TForm).Assembly.EntryPoint.Invoke(null, null));
    public TForm Form { get; private set; }
    // Takes a launcher that Dispose is about to close past its own exit prompt.
    public Action Closing { get; set; }

    // A launcher with nothing to wait for may open and close its window between two looks: Form is then null.
    // Mono adds and removes open forms under the lock of Application.OpenForms.
    public LauncherRun() => Wait(() =>
    {
        lock (Application.OpenForms) Form = Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.IsHandleCreated);
        return Form != null || ended.IsCompleted;
    });

    public T Ui<T>(Func<T> read) => (T)Form.Invoke(read);

    public Control Find(string nameOrText) => Ui(() => UiThread.All(Form).First(c => c.Name == nameOrText || c.Text == nameOrText));

    public string Text(string nameOrText) => Ui(() => Find(nameOrText).Text);

    public bool Enabled(string nameOrText) => Ui(() => Find(nameOrText).Enabled);

    // Through the message loop, so a click that opens a message box returns at once.
    public void Click(string nameOrText) => Form.BeginInvoke((Action)(() => ((Button)Find(nameOrText)).PerformClick()));

    // The titles of the message boxes open over the launcher.
    public string[] Dialogs => Ui(() => Application.OpenForms.Cast<Form>().Where(f => f != Form).Select(f => f.Text).ToArray());

    // Under Mono a closed box's modal loop may run on for a while, and Invokes run inside it: wait till it returns,
    // so that no Application.Exit lands in it (that loop would eat the quit message the main loop waits for).
    public void CloseDialogs()
    {
        Form[] boxes = Ui(() => Application.OpenForms.Cast<Form>().Where(f => f != Form).ToArray());
        foreach (Form box in boxes)
            box.Invoke((Action)box.Close);
        UiThread.Until(() => boxes.All(box => !box.Modal));
    }

    // Throws if the launcher failed.
    public bool Exited(int ms = 30000) => ended.Wait(ms);

    public void Wait(Func<bool> condition) =>
        UiThread.Until(() => ended.IsFaulted ? throw new Exception("the launcher failed", ended.Exception) : condition());

    public void Dispose()
    {
        if (ended.IsCompleted)
            return;
        CloseDialogs();
        Closing?.Invoke();
        Form.BeginInvoke((Action)Application.Exit);
        if (!((IAsyncResult)ended).AsyncWaitHandle.WaitOne(30000))
            throw new TimeoutException("the launcher did not end");
    }
}
