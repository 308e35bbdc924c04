/*
 * Drives one interactive session. The constructor reads connection settings and credentials from
 * the console, ShowOrganizations discovers and prints the organizations, and ConnectToSelectedOrg
 * opens a proxy to the chosen one. These calls must come in that order, because each uses state
 * the previous one stored in xrm or selectedOrg. The remaining methods use selectedOrg to list
 * views or to query fetchsql_targetentity, filtering by a data value and a query type. Each of
 * those queries returns fetchsql_sqloutput from the first record.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk.Query;
using FetchXmlToSql.DataClasses;
using System.Web;

namespace FetchXmlToSql
{
    class MainProcessor
    {
        /// <summary>
        /// These settings are read once by the constructor and reused for discovery and for the
        /// organization proxy.
        /// </summary>
        string orgType;
        string server;
        string protocol;
        string homeRealm;
        string userName;
        string password;

        Xrm xrm;
        XrmOrg selectedOrg;

        internal MainProcessor()
        {
            Console.Write("Press 1 for On-Prem, 2 for IFD: ");
            this.orgType = Console.ReadLine();

            Console.Write("Server: ");
            this.server = Console.ReadLine();

            this.protocol = null;

            // Only "1" prompts for a protocol; any other answer, including "2", uses https.
            if (this.orgType.Equals("1"))
            {
                Console.Write("Enter protocol (http or https)?: ");
                this.protocol = Console.ReadLine();
            }
            else
            {
                this.protocol = "https";
            }

            this.homeRealm = null;

            // The home realm is asked for only with "2". An empty answer is turned back into null
            // so that no Uri is built from an empty string later.
            if (this.orgType.Equals("2"))
            {
                Console.Write("Home Reaml Url (in case needed to connect to your org. If not, simply press enter.): ");
                this.homeRealm = Console.ReadLine();
                if (string.IsNullOrEmpty(this.homeRealm))
                {
                    this.homeRealm = null;
                }
            }

            Console.Write("User Name: ");
            this.userName = Console.ReadLine();

            Console.Write("Password: ");
            this.password = this.ReadPassword();
        }

        /// <summary>
        /// Reads keys without echo and prints a star for each kept key until Enter. Backspace drops
        /// the last character and erases its star by stepping the cursor back, writing a space and
        /// stepping back again. Backspace with nothing typed is ignored. For example, a, b,
        /// Backspace, c returns "ac".
        /// </summary>
        internal string ReadPassword()
        {
            string password = "";

            ConsoleKeyInfo info = Console.ReadKey(true);

            while (info.Key != ConsoleKey.Enter)
            {
                if (info.Key != ConsoleKey.Backspace)
                {
                    Console.Write("*");
                    password += info.KeyChar;
                }
                else if (info.Key == ConsoleKey.Backspace)
                {
                    if (!string.IsNullOrEmpty(password))
                    {
                        password = password.Substring(0, password.Length - 1);
                        int pos = Console.CursorLeft;
                        Console.SetCursorPosition(pos - 1, Console.CursorTop);
                        Console.Write(" ");
                        Console.SetCursorPosition(pos - 1, Console.CursorTop);
                    }
                }
                info = Console.ReadKey(true);
            }

            Console.WriteLine();

            return password;
        }

        internal void ShowOrganizations()
        {
            // A new Xrm is built on every call and kept in xrm, because ConnectToSelectedOrg
            // indexes into its Organizations.
            this.xrm = new Xrm(this.protocol, this.server, this.homeRealm);
            this.xrm.SetProxy(this.userName, this.password);
            this.xrm.RetrieveOrganizations();


            Console.Clear();

            Console.WriteLine("The following organization(s) are available:");
            Console.WriteLine("-----------------------------------");

            for (int i = 0; i < this.xrm.Organizations.Count; i++)
            {
                // Numbers start at 1 to match the range ConnectToSelectedOrg accepts.
                Console.WriteLine("<{0}> {1}", (i + 1),
                    this.xrm.Organizations[i].OrgFriendlyName);
            }

            Console.WriteLine("----------------------------------");
        }

        internal void ConnectToSelectedOrg(string selectedOrgNumber)
        {

            // Non-numeric input or a number outside 1..Count is asked for again; the end of input
            // throws. For example, "2" selects Organizations[1].
            int orgNumber;
            while (!int.TryParse(selectedOrgNumber, out orgNumber) || orgNumber < 1 || orgNumber > this.xrm.Organizations.Count)
            {
                Console.Write("Please enter a number from the list: ");
                selectedOrgNumber = Console.ReadLine() ?? throw new System.IO.EndOfStreamException();
            }

            // Converts the 1-based choice to a list index.
            this.selectedOrg = this.xrm.Organizations[orgNumber - 1];

            // Reuses the same user name, password and home realm that discovery used.
            this.selectedOrg.SetOrgProxy(this.userName, this.password, this.homeRealm);
        }

        /// <summary>
        /// The FetchXml text is URL-encoded before it becomes a condition value. The query type
        /// FetchString marks what fetchsql_data holds; the view methods below send a view Guid with
        /// SavedView or UserView instead. Only the first returned record is read, so an empty
        /// result throws at the index.
        /// </summary>
        internal string GetSqlForFetchXml(string fetchString)
        {
            QueryExpression fetchQuery = new QueryExpression("fetchsql_targetentity");
            fetchQuery.Criteria.AddCondition("fetchsql_data", ConditionOperator.Equal, HttpUtility.UrlEncode(fetchString));
            fetchQuery.Criteria.AddCondition("fetchsql_querytype", ConditionOperator.Equal, "FetchString");

            EntityCollection result = this.selectedOrg.ClientProxy.RetrieveMultiple(fetchQuery);

            string sqlOutput = result.Entities[0].GetAttributeValue<string>("fetchsql_sqloutput");

            return sqlOutput;
        }

        /// <summary>
        /// Passes the lookup through to the connected organization, so ConnectToSelectedOrg must
        /// run first.
        /// </summary>
        internal List<SavedQuery> ShowSavedQueriesForEntity(string entityLogicalName)
        {
            List<SavedQuery> savedViewList = SavedQuery.GetSavedViewsForEntity(this.selectedOrg, entityLogicalName);

            return savedViewList;
        }

        internal List<UserQuery> ShowUserViews(string entityLogicalName)
        {
            List<UserQuery> userQueryList = UserQuery.GetPersonalViewsForEntity(this.selectedOrg, entityLogicalName);

            return userQueryList;
        }

        /// <summary>
        /// Sends the view's Guid in its default hyphenated string form under the query type
        /// SavedView.
        /// </summary>
        internal string GetSqlForSavedView(SavedQuery savedView)
        {
            QueryExpression fetchQuery = new QueryExpression("fetchsql_targetentity");
            fetchQuery.Criteria.AddCondition("fetchsql_data", ConditionOperator.Equal, savedView.ViewId.ToString());
            fetchQuery.Criteria.AddCondition("fetchsql_querytype", ConditionOperator.Equal, "SavedView");

            EntityCollection result = this.selectedOrg.ClientProxy.RetrieveMultiple(fetchQuery);

            string sqlOutput = result.Entities[0].GetAttributeValue<string>("fetchsql_sqloutput");

            return sqlOutput;
        }

        /// <summary>
        /// Works like GetSqlForSavedView, but tags the request UserView for a personal view.
        /// </summary>
        internal string GetSqlForPersonalView(UserQuery userView)
        {
            QueryExpression fetchQuery = new QueryExpression("fetchsql_targetentity");
            fetchQuery.Criteria.AddCondition("fetchsql_data", ConditionOperator.Equal, userView.ViewId.ToString());
            fetchQuery.Criteria.AddCondition("fetchsql_querytype", ConditionOperator.Equal, "UserView");

            EntityCollection result = this.selectedOrg.ClientProxy.RetrieveMultiple(fetchQuery);

            string sqlOutput = result.Entities[0].GetAttributeValue<string>("fetchsql_sqloutput");

            return sqlOutput;
        }
    }
}
