using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// The update server for the tests: serves a folder on 127.0.0.1 (also as a proxy: any host),
// records each request's URL and answers 404 for the paths in Missing.
internal sealed class UpdateServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string root;
    internal readonly List<string> Requests = new List<string>();
    internal readonly HashSet<string> Missing = new HashSet<string>();
    internal readonly int Port;

    internal UpdateServer(string root)
    {
        this.root = root;
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add("http://*:" + Port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    internal string Url(string path)
    {
        return "http://127.0.0.1:" + Port + "/" + path;
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            string path = context.Request.Url.AbsolutePath;
            lock (Requests) Requests.Add(context.Request.Url.ToString());
            string file = Path.Combine(root, path.TrimStart('/'));
            if (Missing.Contains(path) || !File.Exists(file))
            {
                context.Response.StatusCode = 404;
            }
            else
            {
                byte[] body = File.ReadAllBytes(file);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        listener.Close();
    }

    internal static string RepoPath(string relative)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "AU.csproj"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return Path.Combine(dir, relative);
    }

    internal static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "au-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
