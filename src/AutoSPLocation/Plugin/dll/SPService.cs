namespace AutoSPLocation.Plugin.dll
{
    using System.Net;
    using System.Net.Http;
    using System.Text.Json;

    /// <summary>
    /// SPService: SharePoint REST calls made with the user and password of the sharepoint settings.
    /// </summary>
    public class SPService
    {
        private readonly NetworkCredential credential;

        /// <summary>
        /// Initializes a new instance of the <see cref="SPService"/> class.
        /// </summary>
        /// <param name="Username">Username.</param>
        /// <param name="Password">Password.</param>
        public SPService(string Username, string Password)
        {
            this.credential = new NetworkCredential(Username, Password);
        }

        /// <summary>
        /// Creates a folder in SharePoint; a refused or failed call throws.
        /// </summary>
        /// <param name="WebURL">Absolute URL of the SharePoint site.</param>
        /// <param name="folderUrl">Server-relative URL of the folder.</param>
        public void CreateFolder(string WebURL, string folderUrl)
        {
            using (HttpClient client = new HttpClient(new HttpClientHandler { Credentials = this.credential }))
            {
                client.DefaultRequestHeaders.Add("Accept", "application/json;odata=nometadata");

                HttpResponseMessage contextinfo = client.Send(new HttpRequestMessage(HttpMethod.Post, WebURL + "/_api/contextinfo")).EnsureSuccessStatusCode();
                string digest = JsonDocument.Parse(contextinfo.Content.ReadAsStringAsync().Result).RootElement.GetProperty("FormDigestValue").GetString();

                // Quotes are doubled inside an OData string literal.
                HttpRequestMessage add = new HttpRequestMessage(HttpMethod.Post, WebURL + "/_api/web/folders/add('" + folderUrl.Replace("'", "''") + "')");
                add.Headers.Add("X-RequestDigest", digest);
                client.Send(add).EnsureSuccessStatusCode();
            }
        }
    }
}
