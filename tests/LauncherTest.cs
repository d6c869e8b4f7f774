using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using App.Text;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets its own folder for the executable (dataPath is "LauncherGetString465" in it, so the
/// code's GetExePath gives "LauncherGetString401"), a fresh quit flag and the console log.
/// </summary>
public abstract class LauncherTest : IDisposable
{
    protected readonly string root = Directory.CreateTempSubdirectory("launcher").FullName;
    protected readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;

    protected LauncherTest()
    {
        Application.dataPath = Path.Combine(root, "Launcher" + StringTable.GetString465());
        Application.platform = RuntimePlatform.LinuxPlayer;
        PlayerLoop.QuitRequested = false;
        Console.SetOut(log);
    }

    protected string CacheFolder => Path.Combine(root, StringTable.GetString454());

    public virtual void Dispose()
    {
        Console.SetOut(console);
        Directory.Delete(root, true);
    }
}

/// <summary>A web server on 127.0.0.1 answering the paths it is given, with their extra headers.</summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
    public readonly string Url;

    public TestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            using var response = context.Response;
            if (!Files.TryGetValue(context.Request.Url.AbsolutePath, out var body))
            {
                response.StatusCode = 404;
                continue;
            }
            foreach (var header in Headers) response.AddHeader(header.Key, header.Value);
            response.ContentLength64 = body.Length;
            if (context.Request.HttpMethod == "HEAD") continue;
            // Half, a pause, then the rest: the launcher's frames see the download in progress.
            response.OutputStream.Write(body, 0, body.Length / 2);
            response.OutputStream.Flush();
            Thread.Sleep(300);
            response.OutputStream.Write(body, body.Length / 2, body.Length - body.Length / 2);
        }
    }

    public void Dispose() => listener.Close();
}
