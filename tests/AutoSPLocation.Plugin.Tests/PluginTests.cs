namespace AutoSPLocation.Plugin.Tests
{
    using System;
    using System.Linq;
    using AutoSPLocation.Example;
    using AutoSPLocation.Plugin.dll;
    using FakeXrmEasy.Abstractions;
    using FakeXrmEasy.Plugins;
    using Microsoft.Xrm.Sdk;
    using Xunit;

    public class PluginTests
    {
        /// <summary>
        /// The tests trim the thrown message before comparing it with this.
        /// </summary>
        private const string LicenceMessage = "Please Purchase the License From LANTEBEX for AutoCreationSharepointLocation Product";

        /// <summary>
        /// The site URL is only stored as the default site's absoluteurl, so these tests need no
        /// SharePoint server running.
        /// </summary>
        private readonly IXrmFakedContext context = Program.CreateContext("http://127.0.0.1:5080/sites/crm");

        private IOrganizationService Service => this.context.GetOrganizationService();

        /// <summary>
        /// The plug-in instance as Dynamics reuses it: its Execute has run once (no Target: nothing else done).
        /// </summary>
        internal static AutoSpLocationCreation LoadedPlugin(IXrmFakedContext context)
        {
            AutoSpLocationCreation plugin = new AutoSpLocationCreation();
            context.ExecutePluginWith(context.GetDefaultPluginContext(), plugin);
            return plugin;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CreateIsRefusedWithoutAValidLicence(bool licenceWithoutValidity)
        {
            // With true, a licensing record carries the product's name but no other field; with
            // false there is none. Both cases expect the same refusal.
            if (licenceWithoutValidity)
            {
                this.Service.Create(new Entity("lantebex_licensing") { ["lantebex_name"] = "AutoCreationSharepointLocation" });
            }

            var ex = Assert.Throws<InvalidPluginExecutionException>(() =>
                Program.Execute(this.context, new AutoSpLocationCreation(), "Create", new Entity("account") { ["name"] = "Contoso" }));
            Assert.Equal(LicenceMessage, ex.Message.Trim());
            // The refusal is expected before any document location is stored.
            Assert.Empty(this.context.CreateQuery("sharepointdocumentlocation"));
        }

        [Fact]
        public void UpdateActsOnlyWhenItHoldsAFieldOfTheCustomPath()
        {
            // telephone1 is not in the seeded custom path "name/$Documents", so this Update is
            // expected to finish quietly and create nothing.
            Program.Execute(this.context, new AutoSpLocationCreation(), "Update", new Entity("account") { ["telephone1"] = "555" });
            Assert.Empty(this.context.CreateQuery("sharepointdocumentlocation"));

            // name is in the custom path, so this Update is expected to reach the licence check
            // and be refused, since no licensing record exists.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() =>
                Program.Execute(this.context, new AutoSpLocationCreation(), "Update", new Entity("account") { ["name"] = "Contoso" }));
            Assert.Equal(LicenceMessage, ex.Message.Trim());
        }

        [Fact]
        public void GetParentLoationCreatesTheEntityRootLocationOnceThenFindsIt()
        {
            AutoSpLocationCreation plugin = LoadedPlugin(this.context);
            Entity settings = this.context.CreateQuery("mtcasp_sharepointsettings").Single();

            // A second call with the same arguments must find the location the first one created,
            // giving the same id and leaving a single record.
            Guid first = plugin.GetParentLoation(this.Service, "account", settings);
            Guid second = plugin.GetParentLoation(this.Service, "account", settings);

            Assert.Equal(first, second);
            Entity location = this.context.CreateQuery("sharepointdocumentlocation").Single();
            // The expected name is built around the seeded default site's name, "Default Site".
            Assert.Equal("Documents on Default Site 1", location["name"]);
            Assert.Equal("account", location["relativeurl"]);
            // The root location's parent is expected to be the single seeded sharepointsite.
            Assert.Equal(this.context.CreateQuery("sharepointsite").Single().Id, ((EntityReference)location["parentsiteorlocation"]).Id);
        }

        [Fact]
        public void GetParentLoationWithoutDefaultSiteAsksToCheckTheSite()
        {
            AutoSpLocationCreation plugin = LoadedPlugin(this.context);
            // Removing the only site record leaves no default site for the lookup.
            this.Service.Delete("sharepointsite", this.context.CreateQuery("sharepointsite").Single().Id);

            var ex = Assert.Throws<InvalidPluginExecutionException>(() =>
                plugin.GetParentLoation(this.Service, "account", this.context.CreateQuery("mtcasp_sharepointsettings").Single()));
            Assert.Equal("Please check site name in configuration page", ex.Message);
        }

        [Fact]
        public void GetLicenseInformationReturnsTheProductsLicenceRecord()
        {
            AutoSpLocationCreation plugin = new AutoSpLocationCreation();
            Assert.Null(plugin.GetLicenseInformation(this.Service));

            // A record for another product is added first, so the match must depend on
            // lantebex_name and not just on a record being present.
            this.Service.Create(new Entity("lantebex_licensing") { ["lantebex_name"] = "OtherProduct" });
            Guid id = this.Service.Create(new Entity("lantebex_licensing") { ["lantebex_name"] = "AutoCreationSharepointLocation" });
            Assert.Equal(id, plugin.GetLicenseInformation(this.Service).Id);
        }
    }
}
