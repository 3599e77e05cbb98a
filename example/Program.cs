// The host's part, played by the Dynamics 365 stand-in (FakeXrmEasy.v9: in-memory organisation
// service, plug-in execution context, tracing): what Dynamics holds for the solution, then the
// plug-in executed for the message, entity and fields given on the command line, e.g.
//   dotnet run --project example -- Create account name=Contoso
// SHAREPOINT_SITE_URL sets the default SharePoint site (by default the SharePoint stand-in's URL).
namespace AutoSPLocation.Example
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using AutoSPLocation.Plugin.dll;
    using FakeXrmEasy.Abstractions;
    using FakeXrmEasy.Abstractions.Enums;
    using FakeXrmEasy.Extensions;
    using FakeXrmEasy.FakeMessageExecutors;
    using FakeXrmEasy.Middleware;
    using FakeXrmEasy.Middleware.Crud;
    using FakeXrmEasy.Middleware.Messages;
    using FakeXrmEasy.Plugins;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Metadata;

    public static class Program
    {
        public const string User = "crmservice";
        public const string Password = "secret";

        /// <summary>
        /// The Dynamics stand-in with the solution's configuration records.
        /// </summary>
        public static IXrmFakedContext CreateContext(string siteUrl)
        {
            IXrmFakedContext context = MiddlewareBuilder.New()
                .AddCrud()
                .AddFakeMessageExecutors(Assembly.GetAssembly(typeof(AddListMembersListRequestExecutor)))
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();

            context.InitializeMetadata(new[]
            {
                Metadata("sharepointsite", "name relativeurl absoluteurl", "parentsite", new PicklistAttributeMetadata { LogicalName = "validationstatus" }, new BooleanAttributeMetadata { LogicalName = "isdefault" }),
                Metadata("sharepointdocumentlocation", "name relativeurl absoluteurl", "regardingobjectid parentsiteorlocation"),
            });

            context.Initialize(new[]
            {
                new Entity("sharepointsite", Guid.NewGuid())
                {
                    ["name"] = "Default Site",
                    ["absoluteurl"] = siteUrl,
                    ["servicetype"] = new OptionSetValue(0),
                    ["isdefault"] = true,
                },
                new Entity("mtcasp_sharepointsettings", Guid.NewGuid())
                {
                    ["mtcasp_name"] = "SharePoint",
                    ["mtcasp_username"] = User,
                    ["mtcasp_encryptedpassword"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Password)),
                },
                new Entity("mtcasp_autospsettings", Guid.NewGuid())
                {
                    ["mtcasp_name"] = "Account",
                    ["mtcasp_logicalname"] = "account",
                    ["mtcasp_custompath"] = "name/$Documents",
                },
            });
            return context;
        }

        /// <summary>
        /// What Dynamics does on Create or Update of a record: the record is stored, then the
        /// plug-in runs after the operation with the record as Target.
        /// </summary>
        public static void Execute(IXrmFakedContext context, IPlugin plugin, string message, Entity target)
        {
            target.Id = context.GetOrganizationService().Create(target);
            context.ExecutePluginWithTarget(plugin, target, message, 40);
        }

        public static int Main(string[] args)
        {
            IXrmFakedContext context = CreateContext(Environment.GetEnvironmentVariable("SHAREPOINT_SITE_URL") ?? "http://127.0.0.1:5080/sites/crm");
            Entity target = new Entity(args[1]);
            for (int i = 2; i < args.Length; i++)
            {
                string[] field = args[i].Split('=', 2);
                target[field[0]] = field[1];
            }

            // The stand-in's tracing service prints the plug-in's trace as it goes.
            try
            {
                Execute(context, new AutoSpLocationCreation(), args[0], target);
                Console.WriteLine("done");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("refused: " + ex.Message.Trim());
                return 1;
            }
        }

        private static EntityMetadata Metadata(string logicalName, string texts, string lookups, params AttributeMetadata[] others)
        {
            EntityMetadata metadata = new EntityMetadata { LogicalName = logicalName };
            metadata.SetAttributeCollection(others
                .Append(new UniqueIdentifierAttributeMetadata { LogicalName = logicalName + "id" })
                .Append(new PicklistAttributeMetadata { LogicalName = "servicetype" })
                .Concat(texts.Split(' ').Select(name => new StringAttributeMetadata { LogicalName = name }))
                .Concat(lookups.Split(' ').Select(name => new LookupAttributeMetadata { LogicalName = name })));
            return metadata;
        }
    }
}
