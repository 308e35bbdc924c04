// Stand-in for a Dynamics CRM server, for trying and testing the program here: the discovery
// service and one organization service for each organization of data.xml, over BasicHttpBinding
// on http://localhost:PORT and https://localhost:PORT+1. It signs users in from data.xml by the
// HTTP Basic Authorization header that the stand-in proxies send, lists shared and personal views,
// and answers fetchsql_targetentity with SqlTranslator. Start: mono XrmServer.exe [PORT], 5555 by default.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Query;

namespace XrmServer
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5555;
            XElement data = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.xml"));

            Open(new DiscoveryService(data), typeof(IDiscoveryService), "XrmServices/2011/Discovery.svc", port);
            foreach (XElement organization in data.Elements("organization"))
            {
                Open(new OrganizationService(data, organization), typeof(IOrganizationService),
                    organization.Attribute("uniquename").Value + "/XrmServices/2011/Organization.svc", port);
            }

            Console.WriteLine("Listening on http://localhost:{0}/ and https://localhost:{1}/", port, port + 1);
            Thread.Sleep(Timeout.Infinite);
        }

        static void Open(object service, Type contract, string path, int port)
        {
            // One host for each port: a Mono host with endpoints on two ports listens on the first only.
            foreach (BasicHttpSecurityMode security in new[] { BasicHttpSecurityMode.None, BasicHttpSecurityMode.Transport })
            {
                ServiceHost host = new ServiceHost(service);
                BasicHttpBinding binding = new BasicHttpBinding(security);
                binding.MaxReceivedMessageSize = int.MaxValue;
                binding.HostNameComparisonMode = HostNameComparisonMode.Exact;
                host.AddServiceEndpoint(contract, binding, security == BasicHttpSecurityMode.None
                    ? string.Format("http://localhost:{0}/{1}", port, path)
                    : string.Format("https://localhost:{0}/{1}", port + 1, path));
                host.Open();
            }
        }

        /// <summary>
        /// Returns the name of the user whose name and password, sent in the Authorization header,
        /// data.xml holds; any other caller gets a fault.
        /// </summary>
        internal static string SignIn(XElement data)
        {
            HttpRequestMessageProperty request = (HttpRequestMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpRequestMessageProperty.Name];
            string header = request.Headers["Authorization"] ?? "";
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Replace("Basic ", ""))).Split(new[] { ':' }, 2);
            if (pair.Length < 2 || !data.Elements("user").Any(user => user.Attribute("name").Value == pair[0] && user.Attribute("password").Value == pair[1]))
            {
                throw new FaultException("The user name or password is incorrect.");
            }
            return pair[0];
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    class DiscoveryService : IDiscoveryService
    {
        readonly XElement data;

        internal DiscoveryService(XElement data)
        {
            this.data = data;
        }

        public DiscoveryResponse Execute(DiscoveryRequest request)
        {
            Program.SignIn(this.data);
            if (!(request is RetrieveOrganizationsRequest))
            {
                throw new NotSupportedException();
            }
            OrganizationDetailCollection details = new OrganizationDetailCollection();
            foreach (XElement organization in this.data.Elements("organization"))
            {
                details.Add(new OrganizationDetail
                {
                    UniqueName = organization.Attribute("uniquename").Value,
                    FriendlyName = organization.Attribute("friendlyname").Value
                });
            }
            return new RetrieveOrganizationsResponse { Details = details };
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    class OrganizationService : IOrganizationService
    {
        readonly XElement data;

        readonly XElement organization;

        internal OrganizationService(XElement data, XElement organization)
        {
            this.data = data;
            this.organization = organization;
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            string user = Program.SignIn(this.data);
            // The real service also accepts a FetchExpression or a QueryByAttribute in
            // RetrieveMultiple; here any query that is not a QueryExpression fails this cast.
            QueryExpression expression = (QueryExpression)query;
            Dictionary<string, string> conditions = expression.Criteria.Conditions.ToDictionary(
                condition => condition.AttributeName, condition => (string)condition.Values[0]);
            EntityCollection result = new EntityCollection();

            if (expression.EntityName == "fetchsql_targetentity")
            {
                Entity answer = new Entity("fetchsql_targetentity");
                answer["fetchsql_sqloutput"] = SqlTranslator.Translate(this.FetchXml(conditions["fetchsql_querytype"], conditions["fetchsql_data"], user));
                result.Entities.Add(answer);
                return result;
            }
            if (expression.EntityName != "savedquery" && expression.EntityName != "userquery")
            {
                throw new NotSupportedException();
            }
            foreach (XElement view in this.Views(expression.EntityName, user)
                .Where(view => view.Attribute("returnedtypecode").Value == conditions["returnedtypecode"]))
            {
                Entity entity = new Entity(expression.EntityName, Guid.Parse(view.Attribute("id").Value));
                entity["name"] = view.Attribute("name").Value;
                result.Entities.Add(entity);
            }
            return result;
        }

        /// <summary>
        /// The organization's shared views, or the user's own personal views.
        /// </summary>
        IEnumerable<XElement> Views(string viewEntity, string user)
        {
            return this.organization.Elements(viewEntity)
                .Where(view => viewEntity == "savedquery" || view.Attribute("owner").Value == user);
        }

        string FetchXml(string queryType, string queryData, string user)
        {
            if (queryType == "FetchString")
            {
                return HttpUtility.UrlDecode(queryData);
            }
            string viewEntity = queryType == "SavedView" ? "savedquery" : queryType == "UserView" ? "userquery" : null;
            if (viewEntity == null)
            {
                throw new FaultException("Unknown query type: " + queryType);
            }
            XElement view = this.Views(viewEntity, user).FirstOrDefault(candidate => Guid.Parse(candidate.Attribute("id").Value).ToString() == queryData);
            if (view == null)
            {
                throw new FaultException(string.Format("No {0} with id {1}", viewEntity, queryData));
            }
            return view.Element("fetch").ToString();
        }

        /// <summary>
        /// Create, Retrieve, Update, Delete, Execute, Associate and Disassociate all throw
        /// NotSupportedException here, where the real organization service carries them out.
        /// </summary>
        public Guid Create(Entity entity) { throw new NotSupportedException(); }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { throw new NotSupportedException(); }

        public void Update(Entity entity) { throw new NotSupportedException(); }

        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }

        public OrganizationResponse Execute(OrganizationRequest request) { throw new NotSupportedException(); }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
    }
}
