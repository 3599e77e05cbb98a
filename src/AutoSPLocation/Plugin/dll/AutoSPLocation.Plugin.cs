/*
 * When a plug-in message carries a Target record, builds a chain of SharePoint document location
 * records and matching SharePoint folders from a slash-separated custom path held in a per-entity
 * settings record. Execute reads the settings and turns the path into segments with
 * ReturnPathArray: '$' literals and string field values. It then walks those segments level by
 * level, reusing intermediate locations through Cheklookuplocationcreate and creating the final
 * location regarding the record. When a parent lookup is configured, the chain is nested under the
 * parent record's own path. CreateSPFolder then creates each folder prefix through
 * createFolserInSP, which needs the default site and stored credentials. The trace field is set in
 * Execute and read by ReplacespacialChars.
 */
namespace AutoSPLocation.Plugin.dll
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Web;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;

    /// <summary>
    /// AutoSpLocationCreation Plugin.
    /// </summary>    
    public class AutoSpLocationCreation : IPlugin
    {
        /// <summary>
        /// Set from the service provider at the start of each Execute call and read by
        /// ReplacespacialChars, so any method that cleans a path segment, including the public
        /// CreateSPFolder, depends on Execute having assigned it first.
        /// </summary>
        private ITracingService trace;

        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Both catch blocks rethrow a new exception holding only the original message, so a
            // failure anywhere below, including the license and settings checks, reaches the
            // platform with that text and without the inner exception.
            try
            {
                // Obtain the execution context service from the service provider.
                IPluginExecutionContext context = (IPluginExecutionContext)
                    serviceProvider.GetService(typeof(IPluginExecutionContext));

                // Obtain the organization service reference.
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                    serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Requests run as the user in context.UserId, so the settings reads, metadata
                // requests and location creates below are subject to that user's privileges.
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);
                this.trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                // Only messages whose Target is a full Entity are handled; anything else falls
                // through and the plug-in does nothing.
                if (context.InputParameters.Contains("Target") &&
                    context.InputParameters["Target"] is Entity)
                {
                    this.trace.Trace("Target ok");
                    Entity targetEntity = context.InputParameters["Target"] as Entity;
                    bool pathChanged = false;

                    this.trace.Trace(context.MessageName);

                    // On Update the Target holds only the changed columns, so the work below is
                    // skipped unless one of them feeds the folder path or the parent lookup; other
                    // messages go straight to the license check.
                    if (context.MessageName == "Update")
                    {
                        this.trace.Trace("update");
                        // Loads every column of the first settings record whose mtcasp_logicalname
                        // equals the entity name; with no match it is an empty Entity, the
                        // Contains checks fail and the path stays empty.
                        Entity autopsentity = this.getautospsettings(service, targetEntity.LogicalName);
                        string fieldname = string.Empty;
                        if (autopsentity.Contains("mtcasp_custompath"))
                        {
                            fieldname = autopsentity.GetAttributeValue<string>("mtcasp_custompath");
                        }

                        // For example, a custom path of "$Projects/name/city" splits into
                        // "$Projects", "name" and "city".
                        string[] detailarr = fieldname.Split('/');

                        // Segments starting with '$' are literal folder names, so only the rest
                        // are taken as attribute names; with the example above the query yields
                        // "name" and "city", and an update that sets city marks the path as
                        // changed.
                        var detailquery = from d in detailarr
                                          where !d.StartsWith("$")
                                          select d;

                        foreach (string fil in detailquery)
                        {
                            if (targetEntity.Contains(fil))
                            {
                                pathChanged = true;
                                break;
                            }
                        }

                        // A changed value in the configured parent lookup column also moves the
                        // record's folder, so it counts as a path change when mtcnp_isparent is
                        // switched on.
                        if (autopsentity.Contains("mtcnp_isparent") && autopsentity.GetAttributeValue<bool>("mtcnp_isparent") && autopsentity.Contains("mtcnp_parententity"))
                        {
                            string prent = autopsentity.GetAttributeValue<string>("mtcnp_parententity");
                            if (targetEntity.Contains(prent))
                            {
                                pathChanged = true;
                            }
                        }

                        if (pathChanged)
                        {
                            // Re-reads the record with all columns because the update Target lacks
                            // the unchanged fields that ReturnPathArray and the folder naming
                            // need.
                            targetEntity = service.Retrieve(targetEntity.LogicalName, targetEntity.Id, new ColumnSet(true));
                        }
                        else
                        {
                            // Nothing that affects the path changed, so no location or folder is
                            // created for this update.
                            return;
                        }
                    }

                    this.trace.Trace("LicenceChek");

                    // A false result from the licensing check stops the operation with an
                    // InvalidPluginExecutionException before any location or folder is created.
                    if (TorraTo.LiceneCheck.checkLicensing(service, "AutoCreationSharepointLocation") == false)
                    {
                        throw new InvalidPluginExecutionException("Your License has been Expired, Please Purchased License Key from LANTEBEX");
                    }

                    this.trace.Trace("LicenceChekcompleted");

                    // Reterive Fieldname from configuration custom Entity
                    string fieldnames = this.getFieldname(service, targetEntity.LogicalName);
                    this.trace.Trace("getfild");
                    // Reads the same custom path again for the possibly re-read record; an empty
                    // path splits into a single empty segment, which ReturnPathArray drops.
                    string[] fieldname1 = fieldnames.Split('/');

                    // Return Fied Array
                    List<string> ReturnPathArrayobj = this.ReturnPathArray(targetEntity, fieldname1);

                    string fielddata = string.Empty;

                    string sppath = string.Empty;
                    // Counts the target path segments already handled; it decides whether a
                    // segment is treated as the first, a middle or the last level.
                    int level = 0;

                    // Starts as Guid.Empty and afterwards holds the id of the most recently reused
                    // or created location, which becomes the parent of the next level.
                    Guid nId = new Guid();
                    // Same settings record as read on update; here it supplies the parent-lookup
                    // options and, in the parent branch, the mtcasp_name folder.
                    Entity spsettingsent = this.getautospsettings(service, targetEntity.LogicalName);

                    string isparentname = "";
                    if (spsettingsent.Contains("mtcnp_parententity"))
                    {
                        isparentname = spsettingsent.GetAttributeValue<string>("mtcnp_parententity");
                    }

                    // Nesting under a parent needs a configured lookup column, a non-null lookup
                    // on the record and mtcnp_isparent set to true; otherwise the record's own
                    // path is used alone.
                    if (isparentname != "" && targetEntity.GetAttributeValue<EntityReference>(isparentname) != null && spsettingsent.Contains("mtcnp_isparent") && spsettingsent.GetAttributeValue<bool>("mtcnp_isparent"))
                    {
                        this.trace.Trace("isparent is ture and etc");
                        this.trace.Trace("isparent is ture and etc" + isparentname);
                        EntityReference er = targetEntity.GetAttributeValue<EntityReference>(isparentname);
                        this.trace.Trace("lookup received");
                        this.trace.Trace("lookup id" + er.Id.ToString());

                        var request = new RetrieveEntityRequest
                        {
                            EntityFilters = EntityFilters.Entity,
                            LogicalName = er.LogicalName
                        };

                        var response = (RetrieveEntityResponse)service.Execute(request);
                        // The lookup target's primary name attribute is read from metadata because
                        // it differs per entity; its value names the parent's folder when the
                        // parent has no custom path.
                        string primaryfield = response.EntityMetadata.PrimaryNameAttribute;
                        Entity entity = service.Retrieve(er.LogicalName, er.Id, new ColumnSet(true));
                        string lookename = entity.GetAttributeValue<string>(primaryfield);
                        // A parent without a name still gets a folder, called "(No name)", so this
                        // level never has an empty segment.
                        if (lookename == null || lookename == string.Empty)
                        {
                            lookename = "(No name)";
                        }

                        // Reterive Fieldname from configuration custom Entity
                        string fieldnames2 = this.getFieldname(service, er.LogicalName);
                        string[] fieldname2 = fieldnames2.Split('/');

                        // Return Fied Array
                        List<string> ReturnPathArrayobj2 = this.ReturnPathArray(entity, fieldname2);
                        // First SharePoint settings record, holding the user name and password
                        // that createFolserInSP needs; an empty Entity when none exists.
                        Entity spsettingsentlook2 = this.getSPsettings(service);
                        // Root location for the parent entity's logical name under the default
                        // site, found or created by GetParentLoation; the parent's folders and the
                        // target's folders both hang below it.
                        Guid parent = this.GetParentLoation(service, er.LogicalName, spsettingsentlook2);

                        this.trace.Trace("parent location id" + parent.ToString());
                        sppath = string.Empty;

                        this.trace.Trace("checkedlookup" + parent.ToString());

                        // With a target path the chain is parent path, then the settings name,
                        // then the target path; without one, the record gets a single named folder
                        // directly under the parent root.
                        if (ReturnPathArrayobj.Count > 0)
                        {
                            // The chain starts at the parent entity's root location, and nlookId
                            // advances to each level as it is reused or created.
                            Guid nlookId = parent;
                            if (ReturnPathArrayobj2.Count > 0)
                            {
                                // Each parent segment is found or created under the previous one,
                                // so repeated runs for the same parent reuse the same location
                                // records.
                                for (int i = 0; i < ReturnPathArrayobj2.Count; i++)
                                {
                                    if (ReturnPathArrayobj2[i].Trim().StartsWith("$"))
                                    {
                                        // Trim('$') removes leading and trailing dollar signs, so
                                        // "$Clients" becomes the literal folder "Clients".
                                        string updFieldname = ReturnPathArrayobj2[i].Trim('$');

                                        fielddata = this.ReplacespacialChars(updFieldname.Trim());

                                        nlookId = this.Cheklookuplocationcreate(nlookId, fielddata, service);
                                        sppath = sppath + fielddata + "/";
                                        this.trace.Trace(fielddata);
                                    }
                                    else
                                    {
                                        // ReturnPathArray kept only attributes holding a non-empty
                                        // string on this parent record, so the value read here is
                                        // present.
                                        fielddata = this.ReplacespacialChars(entity.GetAttributeValue<string>(ReturnPathArrayobj2[i].Trim()));

                                        nlookId = this.Cheklookuplocationcreate(nlookId, fielddata, service);
                                        sppath = sppath + fielddata + "/";
                                        this.trace.Trace(fielddata);
                                    }
                                }
                            }
                            else
                            {
                                // A parent with no usable path gets one level named after its
                                // primary name, e.g. "Acme" for a parent called Acme.
                                string lfielddata = this.ReplacespacialChars(lookename.Trim());

                                nlookId = this.Cheklookuplocationcreate(nlookId, lfielddata, service);
                                sppath = sppath + lfielddata + "/";
                            }

                            // add for logical sharepoint document loction
                            nlookId = this.Cheklookuplocationcreate(nlookId, spsettingsent.GetAttributeValue<string>("mtcasp_name").Trim(), service);
                            sppath = sppath + spsettingsent.GetAttributeValue<string>("mtcasp_name").Trim() + "/";
                            // Example: parent path "$Clients/name" with name Acme, settings name
                            // "Cases" and target path "title" with value "Case 1" give sppath
                            // "Clients/Acme/Cases/Case 1" and locations root, Clients, Acme,
                            // Cases, then "Case 1" regarding the record.
                            for (int i = 0; i < ReturnPathArrayobj.Count; i++)
                            {
                                if (ReturnPathArrayobj[i].Trim().StartsWith("$"))
                                {
                                    string updFieldname = ReturnPathArrayobj[i].Trim('$');
                                    fielddata = this.ReplacespacialChars(updFieldname.Trim());
                                    // The literal goes into sppath uncleaned while the location
                                    // uses the cleaned text; CreateSPFolder cleans each segment
                                    // again, so both end up with the same folder name.
                                    sppath = sppath + updFieldname.Trim() + "/";
                                    this.trace.Trace(fielddata);
                                }
                                else
                                {
                                    // The indexer reads the string value checked by
                                    // ReturnPathArray and cleans it, e.g. "Q1.Report" becomes
                                    // "Q1-Report".
                                    fielddata = this.ReplacespacialChars(targetEntity[ReturnPathArrayobj[i]].ToString().Trim());
                                    sppath = sppath + fielddata + "/";
                                    this.trace.Trace(fielddata);
                                }

                                Entity en = new Entity("sharepointdocumentlocation");

                                en["relativeurl"] = fielddata;

                                // Single-segment path: the only level is also the last, so the
                                // location regarding the record is created straight under nlookId.
                                if (ReturnPathArrayobj.Count == 1 && level == 0)
                                {
                                    en["regardingobjectid"] = new EntityReference(targetEntity.LogicalName, targetEntity.Id);
                                    en["parentsiteorlocation"] = new EntityReference("sharepointdocumentlocation", nlookId);
                                    en["name"] = fielddata;
                                    // Drops the trailing slash left by the appends so the last
                                    // split segment is a folder name, not an empty string.
                                    sppath = sppath.TrimEnd('/');
                                    nId = service.Create(en);

                                    // Folders are created under the parent entity's logical name,
                                    // matching the root location the chain starts from.
                                    this.CreateSPFolder(service, sppath, er.LogicalName, spsettingsentlook2);

                                    level++;
                                }
                                else if (level == 0)
                                {
                                    // First of several levels: reused or created under nlookId
                                    // through Cheklookuplocationcreate, and nId takes its id for
                                    // the next level.
                                    en["parentsiteorlocation"] = new EntityReference("sharepointdocumentlocation", nlookId);
                                    en["name"] = fielddata;

                                    nId = this.Cheklookuplocationcreate(nlookId, fielddata, service);
                                    this.trace.Trace("previes" + nId.ToString());

                                    level++;
                                }
                                else if (level == ReturnPathArrayobj.Count - 1)
                                {
                                    // Last level: unlike middle levels it is created with a plain
                                    // Create and linked to the record through regardingobjectid,
                                    // so each qualifying run adds a new location; then the full
                                    // folder path is created in SharePoint.
                                    this.trace.Trace(" cretaeing floder");
                                    en["regardingobjectid"] = new EntityReference(targetEntity.LogicalName, targetEntity.Id);
                                    en["parentsiteorlocation"] = new EntityReference("sharepointdocumentlocation", nId);
                                    en["name"] = fielddata;
                                    sppath = sppath.TrimEnd('/');
                                    nId = service.Create(en);
                                    this.CreateSPFolder(service, sppath, er.LogicalName, spsettingsentlook2);
                                    level++;
                                }
                                else if (level > 0)
                                {
                                    // Middle levels are reused or created under the previous
                                    // level's id held in nId.
                                    this.trace.Trace(" cretaeing 0> location");

                                    en["relativeurl"] = fielddata;

                                    en["parentsiteorlocation"] = new EntityReference("sharepointdocumentlocation", nId);

                                    en["name"] = fielddata;

                                    nId = this.Cheklookuplocationcreate(nId, fielddata, service);
                                    level++;
                                }
                            }
                        }
                        else
                        {
                            // Without a target path the folder name comes from the record's
                            // primary name attribute, looked up in metadata.
                            RetrieveEntityRequest request2 = new RetrieveEntityRequest { EntityFilters = EntityFilters.Entity, LogicalName = targetEntity.LogicalName };
                            RetrieveEntityResponse response2 = (RetrieveEntityResponse)service.Execute(request2);
                            string targetprimaryfield = response2.EntityMetadata.PrimaryNameAttribute;
                            // For example, a record named "Case 1" gives "Case 1_<id>"; a null
                            // name leaves just the underscore and the id.
                            string foldername = targetEntity.GetAttributeValue<string>(targetprimaryfield) + "_" + targetEntity.Id.ToString();
                            this.trace.Trace(foldername);
                            Entity en = new Entity("sharepointdocumentlocation");

                            en["regardingobjectid"] = new EntityReference(targetEntity.LogicalName, targetEntity.Id);
                            // Placed directly under the parent entity's root location, not under
                            // the parent record's folders.
                            en["parentsiteorlocation"] = new EntityReference("sharepointdocumentlocation", parent);
                            en["name"] = this.ReplacespacialChars(foldername.Trim());
                            en["relativeurl"] = this.ReplacespacialChars(foldername.Trim());

                            // sppath is empty in this branch, so after the trailing slash is
                            // trimmed it is just the cleaned folder name.
                            sppath = sppath + this.ReplacespacialChars(foldername.Trim()) + "/";
                            sppath = sppath.TrimEnd('/');
                            nId = service.Create(en);
                            this.CreateSPFolder(service, sppath, er.LogicalName, spsettingsentlook2);
                        }
                    }
                    else if (ReturnPathArrayobj != null && ReturnPathArrayobj.Count > 0)
                    {
                        // Record without a usable parent: its own segments are walked from the
                        // root location for its logical name, with the same first, middle and last
                        // level rules as the parent branch.
                        for (int i = 0; i < ReturnPathArrayobj.Count; i++)
                        {
                            if (ReturnPathArrayobj[i].Trim().StartsWith("$"))
                            {
                                string updFieldname = ReturnPathArrayobj[i].Trim('$');
                                // GetRelativeurl returns its argument unchanged, so the literal
                                // passes straight to ReplacespacialChars.
                                fielddata = this.GetRelativeurl(updFieldname, service);
                                fielddata = this.ReplacespacialChars(fielddata);
                                this.trace.Trace(i + " " + fielddata);
                                sppath = sppath + fielddata + "/";
                            }
                            else
                            {
                                fielddata = this.GetRelativeurl(targetEntity[ReturnPathArrayobj[i]].ToString().Trim(), service);
                                fielddata = this.ReplacespacialChars(fielddata);
                                sppath = sppath + fielddata + "/";
                            }

                            // Settings and the root location are fetched again on each pass; once
                            // the root exists GetParentLoation finds it instead of creating
                            // another.
                            Entity spsettingsentlook1 = this.getSPsettings(service);

                            Entity en = new Entity("sharepointdocumentlocation");
                            en["relativeurl"] = fielddata;
                            Guid parent = this.GetParentLoation(service, targetEntity.LogicalName, spsettingsentlook1);

                            // Single segment: one location regarding the record directly under the
                            // root, the folder is created, and break ends the loop.
                            if (ReturnPathArrayobj.Count == 1 && level == 0)
                            {
                                en["regardingobjectid"] = new EntityReference(targetEntity.LogicalName, targetEntity.Id);
                                en["parentsiteorlocation"] = new EntityReference("sharepointdocumentlocation", parent);
                                en["name"] = fielddata;
                                sppath = sppath.TrimEnd('/');

                                nId = service.Create(en);

                                this.trace.Trace(sppath + " " + i + " " + fielddata);
                                this.CreateSPFolder(service, sppath, targetEntity.LogicalName, spsettingsentlook1);
                                level++;
                                break;
                            }
                            else if (level == 0)
                            {
                                // First of several levels: reused or created directly under the
                                // root location.
                                en["parentsiteorlocation"] = new EntityReference("sharepointdocumentlocation", parent);

                                en["name"] = fielddata;

                                nId = this.Cheklookuplocationcreate(parent, fielddata, service);
                                level++;
                            }
                            else if (level == ReturnPathArrayobj.Count - 1)
                            {
                                // Last level, created regarding the record under nId. For path
                                // "$Archive/name" with name "Deal A.1", Archive is reused or
                                // created at level 0 and "Deal A-1" is created here, with sppath
                                // "Archive/Deal A-1".
                                en["regardingobjectid"] = new EntityReference(targetEntity.LogicalName, targetEntity.Id);
                                en["parentsiteorlocation"] = new EntityReference("sharepointdocumentlocation", nId);
                                en["name"] = fielddata;
                                sppath = sppath.TrimEnd('/');
                                nId = service.Create(en);
                                this.CreateSPFolder(service, sppath, targetEntity.LogicalName, spsettingsentlook1);
                                level++;
                            }
                            else if (level > 0)
                            {
                                // Middle levels chain under the previous level's id.
                                en["parentsiteorlocation"] = new EntityReference("sharepointdocumentlocation", nId);
                                en["name"] = fielddata;

                                nId = this.Cheklookuplocationcreate(nId, fielddata, service);
                                level++;
                            }
                        }
                    }
                    else
                    {
                        // The key column is taken as the entity name plus "id"; for email records
                        // the key is activityid, since email is an activity.
                        string pri = context.PrimaryEntityName + "id";
                        if (context.PrimaryEntityName == "email")
                        {
                            pri = "activityid";
                        }

                        string fetch = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>" +
                         "<entity name='sharepointdocument'>" +
                            "<attribute name='documentid' />" +
                            "<attribute name='fullname' />" +
                            "<attribute name='relativelocation' />" +
                            "<attribute name='sharepointcreatedon' />" +
                            "<attribute name='filetype' />" +
                            "<attribute name='modified' />" +
                            "<attribute name='sharepointmodifiedby' />" +
                            "<attribute name='title' />" +
                            "<attribute name='author' />" +
                            "<attribute name='sharepointdocumentid' />" +
                            "<attribute name='readurl' />" +
                            "<attribute name='editurl' />" +
                            "<attribute name='ischeckedout' />" +
                            "<attribute name='absoluteurl' />" +
                            "<attribute name='locationid' />" +
                            "<attribute name='iconclassname' />" +
                            "<order attribute='relativelocation' descending='false' />" +
                            "<link-entity name='" + context.PrimaryEntityName + "' from='" + pri + "' to='regardingobjectid' link-type='inner' " +
                              "alias='af'>" +
                              "<filter type='and'>" +
                                "<condition attribute='" + pri + "' operator='eq' uiname='ID-00159' uitype='c9_expensedetail' value='" + context.PrimaryEntityId + "' />" +
                              "</filter>" +
                              "</link-entity>" +
                            "</entity>" +
                          "</fetch>";

                        service.RetrieveMultiple(new FetchExpression(fetch));
                    }
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Rethrows with the same message so the platform still shows it as a business
                // error.
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception exep)
            {
                // Other failures become a plain Exception carrying the original message only.
                throw new Exception(exep.Message);
            }
        }

        /// <summary>
        /// ReturnPathArray.
        /// </summary>
        /// <param name="targetEntity">targetEntity.</param>
        /// <param name="fieldname">fieldname.</param>
        /// <returns>List string .</returns>
        private List<string> ReturnPathArray(Entity targetEntity, string[] fieldname)
        {
            // Builds the kept segments in path order; null or empty segments are dropped, literals
            // keep their '$', and attribute segments are kept only when the record has a non-empty
            // value.
            List<string> ReturnPathArrayobj = new List<string>();
            for (int i = 0; i < fieldname.Length; i++)
            {
                if (fieldname[i] != null && fieldname[i] != string.Empty)
                {
                    if (fieldname[i].Trim().StartsWith("$"))
                    {
                        // A bare "$" has length 1 and is dropped, so a literal needs at least one
                        // character after the sign.
                        if (fieldname[i].Length > 1 && fieldname[i] != string.Empty)
                        {
                            ReturnPathArrayobj.Add(fieldname[i].Trim());
                        }
                    }
                    else if (targetEntity.Attributes.Contains(fieldname[i].Trim()) && targetEntity[fieldname[i].Trim()] != null && targetEntity[fieldname[i].Trim()].ToString() != null && targetEntity[fieldname[i].Trim()].ToString() != string.Empty)
                    {
                        // Only string values can name a folder; a lookup or option set value fails
                        // this test and stops the whole run. Missing or empty attributes are
                        // skipped instead, so "$Docs/name/city" with city empty yields "$Docs" and
                        // "name".
                        if (targetEntity[fieldname[i].Trim()].GetType().Name == "String")
                        {
                            ReturnPathArrayobj.Add(fieldname[i].Trim());
                        }
                        else
                        {
                            throw new InvalidPluginExecutionException("Please Enter sharepoint custom path string fields only");
                        }
                    }
                }
            }

            return ReturnPathArrayobj;
        }

        /// <summary>
        /// Create floder in sharepoint.
        /// </summary>
        /// <param name="service">service parameter.</param>
        /// <param name="FolderPath">FolderPath parameter.</param>
        /// <param name="logicalname">logicalname parameter.</param>
        /// <param name="spsettingsent">spsettingsent paramenter.</param>
        public void CreateSPFolder(IOrganizationService service, string FolderPath, string logicalname, Entity spsettingsent)
        {
            // Creates every folder level from the top down by passing each cumulative prefix of
            // the path; e.g. "Clients/Acme" leads to calls for "Clients" and then "Clients/Acme".
            string[] splitName = FolderPath.Split('/');
            string encodedPath = string.Empty;

            for (int i = 0; i < splitName.Length; i++)
            {
                if (i == 0)
                {
                    // Each segment is cleaned, trimmed and URL-path-encoded, so "Case 1" becomes
                    // "Case%201"; the already encoded prefix is kept as is.
                    encodedPath = HttpUtility.UrlPathEncode(this.ReplacespacialChars(splitName[i]).Trim());
                }
                else if (i > 0)
                {
                    encodedPath = encodedPath + "/" + HttpUtility.UrlPathEncode(this.ReplacespacialChars(splitName[i]).Trim());
                }

                // Call Create Method
                this.createFolserInSP(logicalname, encodedPath, service, spsettingsent);
            }
        }

        /// <summary>
        /// GetRelativeurl method.
        /// </summary>
        /// <param name="fielddata">fielddata parameter.</param>
        /// <param name="service">Service.</param>
        /// <returns>string.</returns>
        private string GetRelativeurl(string fielddata, IOrganizationService service)
        {
            return fielddata;
        }

        /// <summary>
        /// GetSPsettings method.
        /// </summary>
        /// <param name="service">Service Parameter.</param>
        /// <returns>Entity.</returns>
        private Entity getSPsettings(IOrganizationService service)
        {
            // Reads the first SharePoint settings record with only name, user name and password;
            // the query sets no order, so with several records the first returned wins.
            QueryExpression querySPsetting = new QueryExpression("mtcasp_sharepointsettings");
            querySPsetting.ColumnSet = new ColumnSet("mtcasp_name", "mtcasp_username", "mtcasp_encryptedpassword");
            EntityCollection result1 = service.RetrieveMultiple(querySPsetting);
            if (result1 != null && result1.Entities.Count > 0)
            {
                return result1.Entities[0];
            }
            // An empty Entity rather than null, so callers' null checks pass and createFolserInSP
            // then stops on the missing password.
            return new Entity();
        }

        /// <summary>
        /// This method for creating folder in sharepoint.
        /// </summary>
        /// <param name="logicalName">Logical name.</param>
        /// <param name="Foldername">Foldername.</param>
        /// <param name="service">service.</param>
        /// <param name="spsettingsent">spsettingsent.</param>
        private void createFolserInSP(string logicalName, string Foldername, IOrganizationService service, Entity spsettingsent)
        {
            string WebURL = string.Empty;
            string Username = string.Empty;
            string Password = string.Empty;
            bool isdefault = false;
            string defaultpath = string.Empty;

            // Default SharePoint site: servicetype 0 with isdefault set; only the first match is
            // used.
            string fetch3 = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                    <entity name='sharepointsite'>
                                    <attribute name='name' />
                                    <attribute name='parentsite' />
                                    <attribute name='relativeurl' />
                                    <attribute name='absoluteurl' />
                                    <attribute name='validationstatus' />
                                    <attribute name='isdefault' />
                                    <order attribute='name' descending='false' />
                                    <filter type='and'>
                                        <condition attribute='servicetype' operator='eq' value='0' />
                                        <condition attribute='isdefault' operator='eq' value='1' />
                                    </filter>
                                    </entity>
                                </fetch>";

            EntityCollection loca3 = service.RetrieveMultiple(new FetchExpression(fetch3));
            if (loca3.Entities.Count > 0)
            {
                WebURL = loca3.Entities[0].GetAttributeValue<string>("absoluteurl");
                if (WebURL[WebURL.Length - 1] == '/')
                {
                    WebURL = WebURL.Remove(WebURL.Length - 1);
                }

                string[] webpathsp = WebURL.Split('/');

                if (webpathsp.Length > 3)
                {
                    for (int i = 3; i < webpathsp.Length; i++)
                    {
                        if (webpathsp[i] != string.Empty)
                        {
                            defaultpath = defaultpath + webpathsp[i] + "/";
                        }
                    }

                    if (defaultpath != null && defaultpath != string.Empty)
                    {
                        defaultpath = defaultpath.TrimEnd('/');
                        isdefault = true;
                    }
                }
            }
            else
            {
                // No default site means there is nowhere to place folders, so the run stops here.
                throw new InvalidPluginExecutionException("Please Configure sharepoint document settings");
            }

            if (spsettingsent != null)
            {
                if (WebURL[WebURL.Length - 1] == '/')
                {
                    WebURL = WebURL.Remove(WebURL.Length - 1);
                }

                Username = spsettingsent.GetAttributeValue<string>("mtcasp_username");
                Password = spsettingsent.GetAttributeValue<string>("mtcasp_encryptedpassword");

                if (Password != null && Password != string.Empty)
                {
                    // The stored password is Base64 text decoded as UTF-8 before use; an empty or
                    // missing value stops the run, which is also what happens when getSPsettings
                    // found no settings record.
                    Password = Encoding.UTF8.GetString(Convert.FromBase64String(Password));
                }
                else
                {
                    throw new InvalidPluginExecutionException("Please Check shrepoint settings");
                }
            }
            else
            {
                throw new InvalidPluginExecutionException("Please create shrepoint settings");
            }

            // SPService receives the decoded credentials; CreateFolder is then called with the
            // site URL and a server-relative folder path.
            SPService sp = new SPService(Username, Password);
            if (sp != null)
            {
                if (isdefault)
                {
                    // With a site path, the example above gives "/sites/team/<logical
                    // name>/<folder path>/", a folder named by the logical name under that site.
                    sp.CreateFolder(WebURL, "/" + defaultpath + "/" + logicalName.Trim() + "/" + Foldername.Trim() + "/");
                }
                else
                {
                    // At the host root the path is "/<logical name>/<folder path>", without a
                    // trailing slash.
                    sp.CreateFolder(WebURL, "/" + logicalName.Trim() + "/" + Foldername.Trim());
                }
            }
        }

        /// <summary>
        /// Get Fieldname.
        /// </summary>
        /// <param name="service">Field service uses.</param>
        /// <param name="logicalName">Fielf logical name.</param>
        /// <returns>string.</returns>
        private string getFieldname(IOrganizationService service, string logicalName)
        {
            // Returns the custom path of the first settings record for the logical name, or an
            // empty string when there is no record or the column is unset.
            QueryExpression querySPconfigSetting = new QueryExpression("mtcasp_autospsettings");
            querySPconfigSetting.ColumnSet = new ColumnSet("mtcasp_custompath");
            querySPconfigSetting.Criteria.AddCondition(new ConditionExpression("mtcasp_logicalname", ConditionOperator.Equal, logicalName));

            EntityCollection spresult = service.RetrieveMultiple(querySPconfigSetting);
            if (spresult != null && spresult.Entities.Count > 0)
            {
                if (spresult.Entities[0].Contains("mtcasp_custompath"))
                {
                    return spresult.Entities[0]["mtcasp_custompath"].ToString();
                }
                else
                {
                    return string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Get getautospsettings.
        /// </summary>
        /// <param name="service">service paramenter.</param>
        /// <param name="logicalName">logicalName paramenter.</param>
        /// <returns>Entity.</returns>
        private Entity getautospsettings(IOrganizationService service, string logicalName)
        {
            // Same lookup as getFieldname, but returns the whole record with all columns.
            QueryExpression querySPconfigSetting = new QueryExpression("mtcasp_autospsettings");
            querySPconfigSetting.ColumnSet = new ColumnSet(true);
            querySPconfigSetting.Criteria.AddCondition(new ConditionExpression("mtcasp_logicalname", ConditionOperator.Equal, logicalName));

            EntityCollection spresult = service.RetrieveMultiple(querySPconfigSetting);
            if (spresult != null && spresult.Entities.Count > 0)
            {
                return spresult.Entities[0];
            }

            // An empty Entity, so callers' Contains checks simply fail.
            return new Entity();
        }

        /// <summary>
        /// GetLicenseInformation.
        /// </summary>
        /// <param name="service">Service.</param>
        /// <returns>Entity</returns>
        public Entity GetLicenseInformation(IOrganizationService service)
        {
            // Returns the first licensing record with the fixed name, with its user count and key
            // columns, or null when none exists.
            string fetchquery = "<fetch mapping='logical'>"
                               + "<entity name='lantebex_licensing'>"
                                + "<attribute name='lantebex_licensingid'/>"
                                + "<attribute name='lantebex_name'/>"
                                + "<attribute name='lantebex_licensedusers'/>"
                                + "<attribute name='lantebex_licensekey'/>"
                                + "<filter type='and'>"
                                + "<condition attribute='lantebex_name' operator='eq' value='AutoCreationSharepointLocation' />"
                                + "</filter></entity></fetch>";

            EntityCollection licensingColl = service.RetrieveMultiple(new FetchExpression(fetchquery));
            if (licensingColl.Entities.Count > 0)
            {
                return licensingColl.Entities[0];
            }

            return null;
        }

        /// <summary>
        /// GetParentLoation.
        /// </summary>
        /// <param name="service">service.</param>
        /// <param name="RelURL">RelURL.</param>
        /// <param name="spsettingsent">spsettingsent.</param>
        /// <returns>System.Guid.</returns>
        public Guid GetParentLoation(IOrganizationService service, string RelURL, Entity spsettingsent)
        {
            // The logical name, cleaned of special characters, is the relative URL of the entity's
            // root location; e.g. "account" stays "account".
            RelURL = this.ReplacespacialChars(RelURL);

            try
            {
                string WebURL = string.Empty;
                if (spsettingsent != null)
                {
                    string fetch5 = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                    <entity name='sharepointsite'>
                                    <attribute name='name' />
                                    <attribute name='parentsite' />
                                    <attribute name='relativeurl' />
                                    <attribute name='absoluteurl' />
                                    <attribute name='validationstatus' />
                                    <attribute name='isdefault' />
                                    <order attribute='name' descending='false' />
                                    <filter type='and'>
                                        <condition attribute='servicetype' operator='eq' value='0' />
                                        <condition attribute='isdefault' operator='eq' value='1' />
                                    </filter>
                                    </entity>
                                </fetch>";

                    // Default site URL without a trailing slash, used to tie the root location to
                    // that site.
                    EntityCollection loca5 = service.RetrieveMultiple(new FetchExpression(fetch5));
                    if (loca5.Entities.Count > 0)
                    {
                        WebURL = loca5.Entities[0].GetAttributeValue<string>("absoluteurl");
                        if (WebURL[WebURL.Length - 1] == '/')
                        {
                            WebURL = WebURL.Remove(WebURL.Length - 1);
                        }
                    }

                    // HtmlEncode escapes quotes and angle brackets so the values stay inside the
                    // FetchXML attribute.
                    string fetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                    <entity name='sharepointdocumentlocation'>
                                    <attribute name='name' />
                                    <attribute name='regardingobjectid' />
                                    <attribute name='parentsiteorlocation' />
                                    <attribute name='relativeurl' />
                                    <attribute name='absoluteurl' />
                                    <order attribute='name' descending='false' />
                                    <filter type='and'>
                                        <condition attribute='relativeurl' operator='eq' value='" + WebUtility.HtmlEncode(RelURL) + @"' />
                                    </filter>
                                    <link-entity name='sharepointsite' from='sharepointsiteid' to='parentsiteorlocation' link-type='inner'
                                      alias='ao'>
                                      <filter type='and'>
                                        <condition attribute='absoluteurl' operator='eq' value='" + WebUtility.HtmlEncode(WebURL) + @"' />
                                      </filter>
                                    </link-entity>
                                  </entity>
                                </fetch>";

                    EntityCollection loca = service.RetrieveMultiple(new FetchExpression(fetch));
                    if (loca != null && loca.Entities.Count > 0)
                    {
                        // An existing root location under the default site is reused, so the first
                        // run creates it and later runs share it.
                        return loca.Entities[0].Id;
                    }
                    else
                    {
                        // None yet: a root location is created under the site record GetSPSite
                        // finds for the same default URL, named "Documents on Default Site 1" and
                        // keyed by the cleaned logical name.
                        Entity defaultSite = this.GetSPSite(service, spsettingsent);

                        Entity en = new Entity("sharepointdocumentlocation");
                        en["name"] = "Documents on Default Site 1";
                        en["description"] = RelURL;
                        en["parentsiteorlocation"] = new EntityReference("sharepointsite", defaultSite.Id);
                        en["relativeurl"] = RelURL;
                        return service.Create(en);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure in the lookup or creation, including a missing site, is reported as
                // this one configuration message.
                throw new InvalidPluginExecutionException("Please check site name in configuration page");
            }

            // Reached only when no settings entity was passed.
            return Guid.Empty;
        }

        /// <summary>
        /// CheckForLastDocumentLocation.
        /// </summary>
        /// <param name="parentid">parentid.</param>
        /// <param name="relp">relp.</param>
        /// <param name="service">service.</param>
        /// <param name="regardingobjectid">regardingobjectid.</param>
        /// <returns>System.Guid.</returns>
        private Guid CheckForLastDocumentLocation(Guid parentid, string relp, IOrganizationService service, Guid regardingobjectid)
        {
            // Same find-or-create as Cheklookuplocationcreate, but the lookup also matches the
            // regarding record id; a created location still gets only parent, name and relative
            // URL.
            relp = this.ReplacespacialChars(relp);

            string queryDocLoc = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                            <entity name='sharepointdocumentlocation'>
                            <attribute name='name' />
                            <attribute name='regardingobjectid' />
                            <attribute name='parentsiteorlocation' />
                            <attribute name='relativeurl' />
                            <attribute name='absoluteurl' />
                            <order attribute='name' descending='false' />
                            <filter type='and'>
                            <filter type='and'>
                            <condition attribute='servicetype' operator='eq' value='0' />
                            <condition attribute='parentsiteorlocation' operator='eq'  uitype='sharepointdocumentlocation' value='{" + parentid + @"}' />< condition attribute = 'regardingobjectid' operator= 'eq'  uitype = 'sharepointdocumentlocation' value = '{" + regardingobjectid + @"}' /> <condition attribute='relativeurl' operator='eq' value='" + WebUtility.HtmlEncode(relp) + @"' /></filter></filter></entity></fetch>";

            EntityCollection retdocLoc = service.RetrieveMultiple(new FetchExpression(queryDocLoc));

            if (retdocLoc.Entities.Count == 0)
            {
                Entity en = new Entity("sharepointdocumentlocation");
                en["parentsiteorlocation"] = new EntityReference("sharepointdocumentlocation", parentid);
                en["name"] = relp;
                en["relativeurl"] = relp;
                return service.Create(en);
            }
            else
            {
                return retdocLoc.Entities[0].Id;
            }
        }

        /// <summary>
        /// Cheklookuplocationcreate.
        /// </summary>
        /// <param name="parentid">parentid.</param>
        /// <param name="relp">relp.</param>
        /// <param name="service">service.</param>
        /// <returns>System.Guid.</returns>
        private Guid Cheklookuplocationcreate(Guid parentid, string relp, IOrganizationService service)
        {
            // Find-or-create for one child location: cleans the name, looks for a location with
            // this parent and relative URL, and returns its id or the id of a new one.
            relp = this.ReplacespacialChars(relp);

            string queryDocLoc = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                            <entity name='sharepointdocumentlocation'>
                            <attribute name='name' />
                            <attribute name='regardingobjectid' />
                            <attribute name='parentsiteorlocation' />
                            <attribute name='relativeurl' />
                            <attribute name='absoluteurl' />
                            <order attribute='name' descending='false' />
                            <filter type='and'>
                            <filter type='and'>
                            <condition attribute='servicetype' operator='eq' value='0' />
                            <condition attribute='parentsiteorlocation' operator='eq'  uitype='sharepointdocumentlocation' value='{" + parentid + @"}' /><condition attribute='relativeurl' operator='eq' value='" + WebUtility.HtmlEncode(relp) + @"' /></filter></filter></entity></fetch>";

            EntityCollection retdocLoc = service.RetrieveMultiple(new FetchExpression(queryDocLoc));

            // A new location here is not linked to a record; in Execute only the final levels set
            // regardingobjectid.
            if (retdocLoc.Entities.Count == 0)
            {
                Entity en = new Entity("sharepointdocumentlocation");
                en["parentsiteorlocation"] = new EntityReference("sharepointdocumentlocation", parentid);
                en["name"] = relp;
                en["relativeurl"] = relp;
                return service.Create(en);
            }
            else
            {
                // With several matches, the first by name is returned.
                return retdocLoc.Entities[0].Id;
            }
        }

        /// <summary>
        /// ChekFloderpathIsCorrect.
        /// </summary>
        /// <param name="Custompath">Custompath.</param>
        /// <returns>bool.</returns>
        private bool ChekFloderpathIsCorrect(string Custompath)
        {
            return false;
        }

        /// <summary>
        /// GetSPSite.
        /// </summary>
        /// <param name="service">service.</param>
        /// <param name="spsettingsent">spsettingsent.</param>
        /// <returns>Entity.</returns>
        private Entity GetSPSite(IOrganizationService service, Entity spsettingsent)
        {
            // Returns the sharepointsite record whose absolute URL equals the default site URL;
            // GetParentLoation uses its id as the parent of a new root location.
            string WebURL = string.Empty;
            if (spsettingsent != null)
            {
                string fetch5 = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                <entity name='sharepointsite'>
                                <attribute name='name' />
                                <attribute name='parentsite' />
                                <attribute name='relativeurl' />
                                <attribute name='absoluteurl' />
                                <attribute name='validationstatus' />
                                <attribute name='isdefault' />
                                <order attribute='name' descending='false' />
                                <filter type='and'>
                                    <condition attribute='servicetype' operator='eq' value='0' />
                                    <condition attribute='isdefault' operator='eq' value='1' />
                                </filter>
                                </entity>
                            </fetch>";

                EntityCollection loca5 = service.RetrieveMultiple(new FetchExpression(fetch5));
                if (loca5.Entities.Count > 0)
                {
                    WebURL = loca5.Entities[0].GetAttributeValue<string>("absoluteurl");
                    if (WebURL[WebURL.Length - 1] == '/')
                    {
                        WebURL = WebURL.Remove(WebURL.Length - 1);
                    }
                }

                string queryGetRootLocation = "<fetch version = '1.0' output-format='xml-platform' mapping='logical' distinct='false'>";
                queryGetRootLocation += "<entity name = 'sharepointsite'>";
                queryGetRootLocation += "<attribute name='name'/>";
                queryGetRootLocation += "<attribute name = 'parentsite'/>";
                queryGetRootLocation += "<attribute name='relativeurl'/>";
                queryGetRootLocation += "<attribute name = 'absoluteurl'/>";
                queryGetRootLocation += "<attribute name='validationstatus'/>";
                queryGetRootLocation += "<attribute name = 'isdefault'/>";
                queryGetRootLocation += "<order attribute='name' descending='false'/>";
                queryGetRootLocation += "<filter type = 'and'>";
                queryGetRootLocation += "<condition attribute='absoluteurl' operator='eq' value='" + WebUtility.HtmlEncode(WebURL) + "'/>";
                queryGetRootLocation += "</filter>";
                queryGetRootLocation += "</entity>";
                queryGetRootLocation += "</fetch>";

                EntityCollection locations = service.RetrieveMultiple(new FetchExpression(queryGetRootLocation));

                // Indexes the first result directly, so no matching site raises an exception,
                // which GetParentLoation turns into its configuration message.
                return locations.Entities[0];
            }

            // Reached only when the settings entity is null.
            return null;
        }

        /// <summary>
        /// ReplacespacialChars.
        /// </summary>
        /// <param name="path">path.</param>
        /// <returns>string.</returns>
        private string ReplacespacialChars(string path)
        {
            // Traces the value before and after cleaning, so the log shows each change.
            this.trace.Trace(path);
            // Every listed character and the backslash become '-', so "R&D: Q1/Q2" becomes "R-D-
            // Q1-Q2"; the dot is included, so a name such as "v1.2" turns into "v1-2".
            char[] spacialChars = new char[] { '~', '#', '%', '&', '*', ':', '<', '>', '?', '/', '{', '}', '|', '.', '"' };
            foreach (char ch in spacialChars)
            {
                path = path.Replace(ch, '-');
            }

            path = path.Replace("\\", "-");
            this.trace.Trace(path);
            return path;
        }
    }
}
