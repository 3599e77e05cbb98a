// Stand-in for SharePoint, which can't be had here: a small HTTP server on a loopback address that
// answers the two REST calls SPService makes (_api/contextinfo and _api/web/folders/add), with one
// user and password it accepts, and creates each folder as a directory under a folder on disk.
// Start it by hand: dotnet run --project stubs/SharePoint -- URL USER PASSWORD FOLDER
namespace SharePoint.Stub
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    public class SharePointStub : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, bool> digests = new ConcurrentDictionary<string, bool>();
        private readonly string user;
        private readonly string password;
        private readonly string root;

        /// <param name="url">Prefix it listens on, such as http://127.0.0.1:5080/.</param>
        public SharePointStub(string url, string user, string password, string root)
        {
            this.user = user;
            this.password = password;
            this.root = root;
            this.listener.Prefixes.Add(url);
            this.listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
            this.listener.Start();
            this.listener.BeginGetContext(this.OnRequest, null);
        }

        public static void Main(string[] args)
        {
            new SharePointStub(args[0], args[1], args[2], args[3]);
            Console.WriteLine("SharePoint stand-in on " + args[0] + ", folders under " + Path.GetFullPath(args[3]) + "; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = this.listener.EndGetContext(result);
                this.listener.BeginGetContext(this.OnRequest, null);
            }
            catch (Exception)
            {
                return; // closed
            }

            using (HttpListenerResponse response = context.Response)
            {
                HttpListenerBasicIdentity identity = context.User?.Identity as HttpListenerBasicIdentity;
                string path = context.Request.RawUrl;
                Match add = Regex.Match(path, @"/_api/web/folders/add\('(.*)'\)$");
                if (identity == null || identity.Name != this.user || identity.Password != this.password)
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"SharePoint\"");
                }
                else if (context.Request.HttpMethod == "POST" && path.EndsWith("/_api/contextinfo"))
                {
                    string digest = Guid.NewGuid().ToString("N");
                    // Digests kept here never expire and are not tied to the user, unlike
                    // SharePoint, whose form digests lapse after a timeout.
                    this.digests[digest] = true;
                    byte[] body = Encoding.UTF8.GetBytes("{\"FormDigestValue\":\"" + digest + "\"}");
                    response.ContentType = "application/json";
                    response.OutputStream.Write(body, 0, body.Length);
                }
                else if (context.Request.HttpMethod == "POST" && add.Success)
                {
                    if (!this.digests.ContainsKey(context.Request.Headers["X-RequestDigest"] ?? string.Empty))
                    {
                        response.StatusCode = 403;
                        return;
                    }

                    string folderUrl = Uri.UnescapeDataString(add.Groups[1].Value).Replace("''", "'");
                    // A successful add answers 200 with an empty body here, whereas SharePoint
                    // returns the new folder's properties; SPService only checks the status.
                    Directory.CreateDirectory(Path.Combine(this.root, folderUrl.Trim('/')));
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
        }
    }
}
