// Stand-in for the update server that UpdateManager (003_Tprog) talks to: an HTTP server on 127.0.0.1
// that serves, from a folder of its own, the manifests (/api/updates/version.json, version_app.json,
// version_res.json), the files they list, and /downloadProgram?path=<path inside the folder>.
// Usage: mono update-server.exe <port> [folder]   (folder defaults to www beside the exe)
using System;
using System.IO;
using System.Net;
using System.Threading;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: update-server <port> [folder]");
            return 2;
        }
        string root = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www"))
            .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"serving {root} at http://127.0.0.1:{port}/");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx, root));
        }
    }

    static void Serve(HttpListenerContext ctx, string root)
    {
        string rel = ctx.Request.Url.AbsolutePath == "/downloadProgram"
            ? ctx.Request.QueryString["path"] ?? ""
            : Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
        string path = Path.GetFullPath(Path.Combine(root, rel.TrimStart('/')));
        try
        {
            if (path.StartsWith(root) && File.Exists(path))
            {
                byte[] data = File.ReadAllBytes(path);
                ctx.Response.ContentType = path.EndsWith(".json") ? "application/json" : "application/octet-stream";
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
            Console.WriteLine($"{ctx.Response.StatusCode} {ctx.Request.RawUrl}");
        }
        finally
        {
            ctx.Response.Close();
        }
    }
}
