// Stand-in for the MPatchr patch host www.patch-host.example (the maker's server, not to be had here):
// a small HttpListener server that serves the files under the folder named first on its command line,
// on the port named second. The installer reaches it through http_proxy=http://127.0.0.1:PORT.
// A path ending in "/" serves that folder's index.html; anything missing answers 404.
using System;
using System.IO;
using System.Net;

static class PatchHost
{
    static void Main(string[] args)
    {
        string root = Path.GetFullPath(args[0]);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://*:" + args[1] + "/");
        listener.Start();
        Console.WriteLine("Patch host: serving " + root + " on port " + args[1]);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string path = context.Request.Url.AbsolutePath;
            if (path.EndsWith("/")) path += "index.html";
            string file = Path.Combine(root, path.TrimStart('/'));
            if (File.Exists(file))
            {
                byte[] bytes = File.ReadAllBytes(file);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }
}
