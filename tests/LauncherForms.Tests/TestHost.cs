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
using Xunit;

// The tests change the working directory and PATH, and share one UI thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LauncherForms.Tests;

// Every form lives on this one STA thread (Mono's WinForms timers tick on the thread that made them).
static class Ui
{
    private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

    static Ui()
    {
        var thread = new Thread(() => { foreach (Action work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static T Run<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>();
        Work.Add(() => { try { done.SetResult(work()); } catch (Exception x) { done.SetException(x); } });
        return done.Task.Wait(60000) ? done.Task.Result : throw new TimeoutException();
    }

    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    // Closes each message box as it opens and keeps its text (Mono's MessageBoxForm holds it in msgbox_text).
    public static System.Windows.Forms.Timer CloseMessageBoxes(List<string> shown)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                shown.Add((string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(box) ?? box.Text);
                box.Close();
            }
        };
        timer.Start();
        return timer;
    }

    public static void Until(Func<bool> condition, int ms = 20000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            Thread.Sleep(50);
        }
    }

    // An executable shell script: Mono starts it for Process.Start, shell execute or not.
    public static string Script(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        using (var chmod = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chmod", $"+x \"{path}\"") { UseShellExecute = false }))
            chmod.WaitForExit();
        return path;
    }
}

// Serves fixed bodies by path on 127.0.0.1; anything else is a 404.
sealed class FeedServer : IDisposable
{
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    public readonly Dictionary<string, string> Files = new Dictionary<string, string>();

    public FeedServer()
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

    public string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{path}";

    private void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string path = reader.ReadLine()?.Split(' ')[1] ?? "/";
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
            bool found = Files.TryGetValue(path, out string text);
            byte[] body = Encoding.UTF8.GetBytes(text ?? "");
            byte[] head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Type: application/xml; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
    }

    public void Dispose() => listener.Stop();
}
