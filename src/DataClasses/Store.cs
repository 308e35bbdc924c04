/*
 * Holds the connection objects and view lookups used against an organization service through the
 * Xrm SDK. Xrm builds a discovery address from protocol and server, and SetProxy gives it a
 * DiscoveryServiceProxy. RetrieveOrganizations then turns each returned organization into an
 * XrmOrg. An XrmOrg gets its own OrganizationServiceProxy only after SetOrgProxy. SavedQuery and
 * UserQuery read views through that ClientProxy, so the proxy must be set before either lookup
 * runs.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace FetchXmlToSql.DataClasses
{
    /// <summary>
    /// One system view entry. ReturnedTypeCode holds the entity name the caller asked for, not a
    /// value read back from the record.
    /// </summary>
    class SavedQuery
    {
        internal string ReturnedTypeCode { get; set; }

        internal Guid ViewId { get; set; }

        internal string ViewName { get; set; }

        /// <summary>
        /// Asks savedquery for rows whose returnedtypecode equals the given name and maps each row
        /// to a SavedQuery with the record's Id and name, in the order returned. Only the name
        /// column is requested, because Id comes from the record itself. No match gives an empty
        /// list. Needs org.ClientProxy, which SetOrgProxy sets.
        /// </summary>
        internal static List<SavedQuery> GetSavedViewsForEntity(XrmOrg org, string entityLogicalName)
        {
            List<SavedQuery> returnList = new List<SavedQuery>();

            QueryExpression query = new QueryExpression("savedquery");

            query.Criteria.AddCondition(new ConditionExpression("returnedtypecode", ConditionOperator.Equal, entityLogicalName));
            query.ColumnSet.AddColumns("name");

            EntityCollection results = org.ClientProxy.RetrieveMultiple(query);

            foreach (Entity entity in results.Entities)
            {
                returnList.Add(new SavedQuery()
                {
                    ReturnedTypeCode = entityLogicalName,
                    ViewId = entity.Id,
                    ViewName = entity.GetAttributeValue<string>("name")
                });

            }

            return returnList;
        }
    }

    /// <summary>
    /// Does the same lookup as SavedQuery but against userquery, the personal views. The result
    /// shape and the ClientProxy requirement are the same.
    /// </summary>
    class UserQuery
    {
        internal string ReturnedTypeCode { get; set; }

        internal Guid ViewId { get; set; }

        internal string ViewName { get; set; }

        internal static List<UserQuery> GetPersonalViewsForEntity(XrmOrg org, string entityLogicalName)
        {
            List<UserQuery> returnList = new List<UserQuery>();

            QueryExpression query = new QueryExpression("userquery");

            query.Criteria.AddCondition(new ConditionExpression("returnedtypecode", ConditionOperator.Equal, entityLogicalName));
            query.ColumnSet.AddColumns("name");

            EntityCollection results = org.ClientProxy.RetrieveMultiple(query);

            foreach (Entity entity in results.Entities)
            {
                returnList.Add(new UserQuery()
                {
                    ReturnedTypeCode = entityLogicalName,
                    ViewId = entity.Id,
                    ViewName = entity.GetAttributeValue<string>("name")
                });

            }

            return returnList;
        }
    }

    class Xrm
    {
        internal string Protocol { get; set; }

        internal string Server { get; set; }

        internal string HomeRealm { get; set; }

        internal Uri DiscoUri { get; set; }

        internal Microsoft.Xrm.Sdk.Client.DiscoveryServiceProxy DiscoProxy { get; set; }

        internal List<XrmOrg> Organizations { get; set; }

        /// <summary>
        /// The discovery address is fixed at construction from protocol and server, so changing
        /// Protocol or Server afterwards does not rebuild DiscoUri.
        /// </summary>
        internal Xrm(string protocol, string server, string homeRealm)
        {
            this.Protocol = protocol;
            this.Server = server;
            this.HomeRealm = homeRealm;
            this.DiscoUri = new Uri(string.Format("{0}://{1}/XrmServices/2011/Discovery.svc", protocol, server));
        }

        /// <summary>
        /// A null HomeRealm passes a null home-realm Uri to the proxy. A non-null value must parse
        /// as an absolute URI, or the Uri constructor throws.
        /// </summary>
        internal void SetProxy(string uName, string pwd)
        {
            System.ServiceModel.Description.ClientCredentials credentials = new System.ServiceModel.Description.ClientCredentials();
            credentials.UserName.UserName = uName;
            credentials.UserName.Password = pwd;
            this.DiscoProxy = new Microsoft.Xrm.Sdk.Client.DiscoveryServiceProxy(this.DiscoUri,
                this.HomeRealm == null ? null : new Uri(this.HomeRealm),
                credentials,
                null);
        }

        /// <summary>
        /// Requires SetProxy first, since it executes through DiscoProxy. Each call replaces
        /// Organizations with a fresh list holding one XrmOrg per returned detail. Each XrmOrg
        /// reuses this instance's Server and Protocol, so its endpoint is built on the same host.
        /// </summary>
        internal void RetrieveOrganizations()
        {
            Microsoft.Xrm.Sdk.Discovery.RetrieveOrganizationsRequest req = new Microsoft.Xrm.Sdk.Discovery.RetrieveOrganizationsRequest();

            Microsoft.Xrm.Sdk.Discovery.RetrieveOrganizationsResponse response = (Microsoft.Xrm.Sdk.Discovery.RetrieveOrganizationsResponse)this.DiscoProxy.Execute(req);

            this.Organizations = new List<XrmOrg>();

            foreach (Microsoft.Xrm.Sdk.Discovery.OrganizationDetail org in response.Details)
            {
                this.Organizations.Add(new XrmOrg(org.UniqueName, org.FriendlyName, this.Server, this.Protocol));
            }
        }
    }

    class XrmOrg
    {
        internal string OrgName { get; set; }

        internal Uri OrgUri { get; set; }

        internal string OrgFriendlyName { get; set; }

        internal Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy ClientProxy { get; set; }

        internal XrmOrg(string oName, string friendlyName, string server, string protocol)
        {
            this.OrgName = oName;
            this.OrgFriendlyName = friendlyName;
            // The unique name becomes a path segment after the server. The friendly name is kept
            // only for display.
            this.OrgUri = new Uri(string.Format("{0}://{1}/{2}/XrmServices/2011/Organization.svc", protocol, server, oName));
        }

        /// <summary>
        /// The home realm comes in as a parameter rather than being stored on the org. As in
        /// Xrm.SetProxy, null means none.
        /// </summary>
        internal void SetOrgProxy(string uName, string pwd, string homeRealm)
        {
            System.ServiceModel.Description.ClientCredentials credentials = new System.ServiceModel.Description.ClientCredentials();
            credentials.UserName.UserName = uName;
            credentials.UserName.Password = pwd;
            this.ClientProxy = new Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy(this.OrgUri,
                homeRealm == null ? null : new Uri(homeRealm),
                credentials,
                null);
        }
    }
}
