/*
 * Gates a feature on a licensing record. It queries the organization service for the licensing
 * entity whose name matches a fixed product, then either returns true or stops the caller by
 * throwing InvalidPluginExecutionException with a purchase message.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace TorraTo
{
    class LiceneCheck
    {
        /// <summary>
        /// Returns true only when a matching record exists and its validity flag is present and
        /// true; every other outcome throws, so callers never receive false.
        /// </summary>
        public static bool checkLicensing(IOrganizationService service,string ProductName)
        {
         

            // retrieve them products from crm and check if expired or no

            string fetch = @"<fetch mapping='logical'>
  <entity name='lantebex_licensing'>
    <attribute name='lantebex_licensingid'/>
    <attribute name='lantebex_name'/>
    <attribute name='lantebex_licensedusers'/>
    <attribute name='lantebex_licensekey'/>
   <filter type='and'>
      <condition attribute='lantebex_name' operator='eq' value='AutoCreationSharepointLocation' />
    </filter>
  </entity>
</fetch>";

            EntityCollection licensingColl = service.RetrieveMultiple(new FetchExpression(fetch));
            if (licensingColl.Entities.Count <= 0)
            {
                throw new InvalidPluginExecutionException("\n Please Purchase the License From LANTEBEX for AutoCreationSharepointLocation Product");
            }
            // Only the first returned record is checked; any further matches are ignored.
            Entity licence = licensingColl.Entities.FirstOrDefault();
            // Testing for presence and null first keeps the bool cast below from failing on a
            // missing or empty flag.
            if (!licence.Attributes.Contains("lantebex_isvalid") || licence.Attributes["lantebex_isvalid"] == null)
            {
                throw new InvalidPluginExecutionException("\n Please Purchase the License From LANTEBEX for AutoCreationSharepointLocation Product");

            }
            bool isvalid = (bool)licence.Attributes["lantebex_isvalid"];

            if (!isvalid)
            {
                throw new InvalidPluginExecutionException("\n Please Purchase the License From LANTEBEX for AutoCreationSharepointLocation Product");

            }
            return true;
        }

  

    }


    }
