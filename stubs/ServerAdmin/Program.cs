// A small working replacement of the model server's admin REST service, not the server's own
// code. It answers the folder listing that the library reads a server model's size from.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ServerAdmin
{
    /// <summary>
    /// Serves GET /RevitServerAdminRESTService&lt;version&gt;/AdminRESTService.svc/&lt;folder&gt;/contents for
    /// the folders under a root, read from the disk at each request.
    /// </summary>
    public static class Program
    {
        private static readonly Regex s_contentsRoute = new Regex("^/RevitServerAdminRESTService[^/]*/AdminRESTService\\.svc/(.+)/contents$");

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: dotnet run --project stubs/ServerAdmin -- <root folder> <port>");
                return 1;
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + int.Parse(args[1]) + "/");
            listener.Start();
            Console.WriteLine("listening on http://localhost:" + args[1] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Answer(context, args[0]);
            }
        }

        private static void Answer(HttpListenerContext context, string root)
        {
            Match route = s_contentsRoute.Match(WebUtility.UrlDecode(context.Request.Url.AbsolutePath));
            string folder = route.Success ? Path.Combine(root, route.Groups[1].Value.Replace('|', '/')) : null;
            if (context.Request.HttpMethod != "GET" || folder == null || !Directory.Exists(folder))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            DirectoryInfo directory = new DirectoryInfo(folder);
            var listing = new
            {
                Path = route.Groups[1].Value,
                Folders = directory.GetDirectories().Select(d => new { Name = d.Name, HasContents = d.EnumerateFileSystemInfos().Any() }),
                Models = directory.GetFiles().Select(f => new { Name = f.Name, ModelSize = f.Length })
            };
            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(listing));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
