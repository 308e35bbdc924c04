/*
 * Runs the console tool. Main connects to one organization through MainProcessor. ShowChoices then
 * asks for a FetchXml file, a saved view or a personal view, gets SQL for it and writes that SQL
 * to a timestamped text file beside the executable. ShowChoices calls itself to continue, so each
 * round adds a stack frame until the user chooses exit. OrganizationDetails sets up its own
 * credentials and discovery proxy, apart from the DataClasses types.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Client;
using System.ServiceModel.Description;

namespace FetchXmlToSql
{
    class OrganizationDetails
    {
        internal string UserName { get; set; }

        internal string Password { get; set; }

        internal string DiscoveryServiceUrl { get; set; }

        internal ClientCredentials ClientCredentials { get; set; }

        internal DiscoveryServiceProxy DiscoProxy { get; set; }

        internal OrganizationServiceProxy ClientProxy { get; set; }

        /// <summary>
        /// Builds ClientCredentials from the user name and password. It then wraps them, with an
        /// optional home realm, in a discovery proxy. A null home realm URL passes null; any other
        /// value must be an absolute URI.
        /// </summary>
        internal OrganizationDetails(string discoUrl, string uName, string pwd, string homerealmUrl)
        {
            this.ClientCredentials = new ClientCredentials();
            this.ClientCredentials.UserName.UserName = uName;
            this.ClientCredentials.UserName.Password = pwd;

            this.DiscoProxy = new DiscoveryServiceProxy(new Uri(discoUrl),
                homerealmUrl == null ? null : new Uri(homerealmUrl),
                this.ClientCredentials,
                null);
        }

        /// <summary>
        /// Executes a RetrieveOrganizationsRequest through the proxy the constructor created.
        /// </summary>
        internal void GetOrganizations()
        {
            RetrieveOrganizationsRequest req = new RetrieveOrganizationsRequest();

            RetrieveOrganizationsResponse response = (RetrieveOrganizationsResponse)this.DiscoProxy.Execute(req);

            foreach (OrganizationDetail org in response.Details)
            {
                
            }
        }
    }

    public class Program
    {
        /// <summary>
        /// OpenFileDialog in ShowChoices needs a single-threaded apartment, which this attribute
        /// gives the main thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
                MainProcessor mainProcessor = new MainProcessor();

                mainProcessor.ShowOrganizations();

                Console.Write("Please enter the number for the organization you want to proceed with: ");
                // Passed on as typed, because ConnectToSelectedOrg prompts again until it gets a
                // valid number.
                string selectedOrg = Console.ReadLine();

                mainProcessor.ConnectToSelectedOrg(selectedOrg);

                // Everything after connecting runs inside ShowChoices, which keeps looping until
                // the user exits.
                ShowChoices(mainProcessor);
        }

        private static void ShowChoices(MainProcessor mainProcessor)
        {
            // Each round starts on a cleared screen, so earlier output survives only in the saved
            // files.
            Console.Clear();
            Console.Write("Press <1> for FetchXml Input, <2> for Saved Views, <3> for Personal Views: ");
            string choice = Console.ReadLine();
            string sqlOutput = null;

            // Choices are compared exactly, so " 1" or "1 " match nothing. An unmatched choice
            // skips every branch and reaches the continue prompt.
            if (choice.Equals("1"))
            {
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                // A cancelled dialog reads no file and goes straight to the continue prompt.
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string fileName = openFileDialog.FileName;

                    // The whole file is sent as the FetchXml, with no parsing or checking here.
                    string fetchString = File.ReadAllText(fileName);
                    sqlOutput = mainProcessor.GetSqlForFetchXml(fetchString);

                    Console.WriteLine(Environment.NewLine);
                    SaveToFile(sqlOutput);
                }
            }
            else if (choice.Equals("2"))
            {
                Console.Write("Enter schema name for the entity: ");
                string entityName = Console.ReadLine();

                // The entered name is matched against returnedtypecode. A name with no views gives
                // an empty list, and then any number entered is out of range.
                List<DataClasses.SavedQuery> savedViewList = mainProcessor.ShowSavedQueriesForEntity(entityName);

                Console.WriteLine("Following saved view(s) are present: ");
                Console.WriteLine("-------------------------------------");
                for (int i = 0; i < savedViewList.Count; i++)
                {
                    // Printed numbers are 1-based; the selection below subtracts one.
                    Console.WriteLine("{0} {1}", (i + 1), savedViewList[i].ViewName);
                }
                Console.WriteLine("--------------------------------------");
                Console.Write("Select view number to display: ");

                string viewChoice = Console.ReadLine();
                int viewNumber;

                // The choice is 1-based to match the printed list. A non-number or an out-of-range
                // value saves nothing and goes on to the continue prompt.
                if (int.TryParse(viewChoice, out viewNumber) && viewNumber >= 1 && viewNumber <= savedViewList.Count)
                {
                    sqlOutput = mainProcessor.GetSqlForSavedView(savedViewList[viewNumber - 1]);
                    Console.WriteLine(Environment.NewLine);
                    SaveToFile(sqlOutput);
                }
                else
                {
                    Console.WriteLine("There is no view with that number.");
                }
            }
            else if (choice.Equals("3"))
            {
                Console.Write("Enter schema name for the entity: ");
                string entityName = Console.ReadLine();

                // Same flow as saved views, but through the personal-view lookup.
                List<DataClasses.UserQuery> userQueryList = mainProcessor.ShowUserViews(entityName);

                Console.WriteLine("Following personal view(s) are present: ");
                Console.WriteLine("-------------------------------------");
                for (int i = 0; i < userQueryList.Count; i++)
                {
                    Console.WriteLine("{0} {1}", (i + 1), userQueryList[i].ViewName);
                }
                Console.WriteLine("-------------------------------------");
                Console.Write("Select view number to display: ");

                string viewChoice = Console.ReadLine();
                int viewNumber;

                // Same 1-based range check as for saved views.
                if (int.TryParse(viewChoice, out viewNumber) && viewNumber >= 1 && viewNumber <= userQueryList.Count)
                {
                    sqlOutput = mainProcessor.GetSqlForPersonalView(userQueryList[viewNumber - 1]);
                    Console.WriteLine(Environment.NewLine);
                    SaveToFile(sqlOutput);
                }
                else
                {
                    Console.WriteLine("There is no view with that number.");
                }
            }
            // Reached after every branch, including a cancelled dialog or an unknown choice.
            Console.Write("Press <1> to continue, <2> to exit: ");
            string next = Console.ReadLine();
            // Only "1" continues; any other answer exits.
            if (next.Equals("1"))
            {
                ShowChoices(mainProcessor);
            }
            else
            {
                // Exit ends the process directly, without unwinding the recursive ShowChoices
                // calls.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Writes beside the executing assembly, not in the current directory. The name is stamped
        /// to the second, and StreamWriter creates or overwrites the file. Two saves in the same
        /// second therefore share one name, and the later text replaces the earlier.
        /// </summary>
        private static void SaveToFile(string sqlString)
        {
            string currentExecutableFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // For example, the 5th of March at 14:07:09 gives SqlOutput_5_3_<year>_14_7_9.txt. No
            // digits are padded.
            string sqlFileName = string.Format("SqlOutput_{0}_{1}_{2}_{3}_{4}_{5}.txt",
                    DateTime.Now.Day,
                    DateTime.Now.Month,
                    DateTime.Now.Year,
                    DateTime.Now.Hour,
                    DateTime.Now.Minute,
                    DateTime.Now.Second);

            using (StreamWriter writer = new StreamWriter(Path.Combine(currentExecutableFolder, sqlFileName)))
            {
                writer.Write(sqlString);
            }

            // Only the file name is shown; the file sits in the executable's folder.
            Console.WriteLine("SQL saved successfully to file: {0}", sqlFileName);
        }
    }
}
