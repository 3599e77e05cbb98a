namespace AutoSPLocation.Plugin.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Text;
    using AutoSPLocation.Example;
    using AutoSPLocation.Plugin.dll;
    using FakeXrmEasy.Abstractions;
    using Microsoft.Xrm.Sdk;
    using SharePoint.Stub;
    using Xunit;

    public class SPFolderTests : IDisposable
    {
        private readonly string root = Directory.CreateTempSubdirectory("sp-").FullName;
        private readonly SharePointStub sharePoint;
        private readonly IXrmFakedContext context;
        private readonly AutoSpLocationCreation plugin;

        public SPFolderTests()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            this.sharePoint = new SharePointStub(url, Program.User, Program.Password, this.root);
            this.context = Program.CreateContext(url + "sites/crm/");
            this.plugin = PluginTests.LoadedPlugin(this.context);
        }

        private IOrganizationService Service => this.context.GetOrganizationService();

        private Entity Settings => this.context.CreateQuery("mtcasp_sharepointsettings").Single();

        public void Dispose()
        {
            this.sharePoint.Dispose();
            Directory.Delete(this.root, true);
        }

        [Fact]
        public void CreateSPFolderCreatesEachLevelUnderTheEntityLibrary()
        {
            this.plugin.CreateSPFolder(this.Service, "Contoso Ltd/Documents", "account", this.Settings);

            Assert.True(Directory.Exists(Path.Combine(this.root, "sites", "crm", "account", "Contoso Ltd", "Documents")));
        }

        [Fact]
        public void CreateSPFolderFailsOnRefusalOrMissingConfiguration()
        {
            Entity settings = this.Settings;
            settings["mtcasp_encryptedpassword"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("wrong"));
            Assert.Throws<HttpRequestException>(() => this.plugin.CreateSPFolder(this.Service, "Contoso", "account", settings));
            Assert.False(Directory.Exists(Path.Combine(this.root, "sites")));

            // Without the password field, the expected error comes from the settings check instead
            // of from SharePoint.
            settings.Attributes.Remove("mtcasp_encryptedpassword");
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => this.plugin.CreateSPFolder(this.Service, "Contoso", "account", settings));
            Assert.Equal("Please Check shrepoint settings", ex.Message);

            this.Service.Delete("sharepointsite", this.context.CreateQuery("sharepointsite").Single().Id);
            // This.Settings is read again from the store with its password intact, so only the
            // missing site can cause this error.
            ex = Assert.Throws<InvalidPluginExecutionException>(() => this.plugin.CreateSPFolder(this.Service, "Contoso", "account", this.Settings));
            Assert.Equal("Please Configure sharepoint document settings", ex.Message);
        }
    }
}
