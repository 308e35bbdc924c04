using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace FetchXmlToSql.Tests
{
    /// <summary>
    /// Starts the stand-in server of stubs/XrmServer on its default ports for the tests, and stops it after them.
    /// </summary>
    public class StandInServer : IDisposable
    {
        /// <summary>
        /// The server starts in this field initializer, before the constructor body runs.
        /// Redirecting its output needs UseShellExecute false, and the working directory is the
        /// test output folder, where XrmServer.exe lies. The tests expect its default ports, 5555
        /// for http and 5556 for https.
        /// </summary>
        readonly Process server = Process.Start(new ProcessStartInfo("mono", "XrmServer.exe")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        });

        public StandInServer()
        {
            // The server prints its first line once every service listens.
            Assert.StartsWith("Listening", this.server.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // The server is killed without waiting for it to exit.
            this.server.Kill();
        }
    }

    /// <summary>
    /// Runs BackEnd.exe against the stand-in server in a terminal, made by script, since the password is read
    /// key by key, and types the answers to its prompts.
    /// </summary>
    public class EndToEndTests : IClassFixture<StandInServer>
    {
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The answers in order: 1, the address localhost:5555, http, the user name, the password
        /// (the user name plus -pass, so bob-pass for bob), then organization 2.
        /// </summary>
        const string SignInToFabrikam = "1\rlocalhost:5555\rhttp\r{0}\r{0}-pass\r2\r";

        static string Run(string input, int expectedExitCode, Action whileRunning = null)
        {
            // script gives BackEnd.exe a terminal. -q keeps script quiet, -f flushes output as it
            // comes, -e makes script exit with the child's exit code, and the typescript goes to
            // /dev/null. stty fixes the terminal size at 150 by 50.
            ProcessStartInfo start = new ProcessStartInfo("script", "-qfec \"stty cols 150 rows 50; mono BackEnd.exe\" /dev/null")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder
            };
            start.EnvironmentVariables["TERM"] = "xterm";
            using (Process program = Process.Start(start))
            {
                // Output is read asynchronously before any input is written, so a full output pipe
                // cannot block BackEnd.exe while the test is still writing.
                Task<string> output = program.StandardOutput.ReadToEndAsync();
                program.StandardInput.Write(input);
                program.StandardInput.Flush();
                // whileRunning runs after all input has been sent and while BackEnd.exe is still
                // running, for example to answer a window that BackEnd.exe opens.
                whileRunning?.Invoke();
                // If BackEnd.exe has not exited after 60 seconds, the test fails here.
                Assert.True(program.WaitForExit(60000), "BackEnd.exe did not end");
                Assert.True(output.Wait(5000));
                Assert.Equal(expectedExitCode, program.ExitCode);
                return output.Result;
            }
        }

        static string SavedSql(string output)
        {
            // If the saved message is missing, the file name is empty and reading the folder path
            // throws, which fails the test.
            string fileName = Regex.Match(output, @"SQL saved successfully to file: (\S+)").Groups[1].Value;
            return File.ReadAllText(Path.Combine(Folder, fileName));
        }

        static void Xdotool(string arguments)
        {
            // timeout ends xdotool after 60 seconds with a nonzero exit code, so a window that
            // never appears fails the assertion below.
            using (Process xdotool = Process.Start(new ProcessStartInfo("timeout", "60 xdotool " + arguments) { UseShellExecute = false }))
            {
                xdotool.WaitForExit();
                Assert.Equal(0, xdotool.ExitCode);
            }
        }

        [Fact]
        public void SignsInListsOrganizationsAndTurnsAPickedSharedViewIntoSql()
        {
            // The password is typed with one wrong key and a Backspace, and the first view number is not a number.
            string output = Run("1\rlocalhost:5555\rhttp\ralice\ralice-passx\x7f\r2\r2\raccount\rx\r1\r2\raccount\r1\r2\r", 0);

            Assert.Contains("<1> Contoso Ltd", output);
            Assert.Contains("<2> Fabrikam Inc", output);
            Assert.Contains("1 Accounts by City", output);
            Assert.Contains("2 All Accounts", output);
            Assert.DoesNotContain("Active Accounts", output);
            Assert.Contains("There is no view with that number.", output);
            // The revenue condition's value is the only one that takes a parameter, so it becomes
            // @p0 and is declared first. The \n is the newline AppendLine writes on Linux. The
            // not-null condition takes no parameter.
            Assert.Equal("DECLARE @p0 nvarchar(4000) = N'1000000';\n"
                + "SELECT account.name, account.address1_city, pc.fullname FROM account"
                + " LEFT OUTER JOIN contact AS pc ON pc.contactid = account.primarycontactid"
                + " WHERE (account.address1_city IS NOT NULL AND account.revenue >= @p0) ORDER BY account.address1_city;", SavedSql(output));
        }

        [Fact]
        public void ListsOnlyTheUsersPersonalViewsThenContinuesAndExits()
        {
            // A view number past the list, continue, the personal view, continue, a choice that is not 1, 2 or 3, then exit.
            string output = Run(string.Format(SignInToFabrikam, "bob") + "3\raccount\r2\r1\r3\raccount\r1\r1\r7\r2\r", 0);

            Assert.Contains("1 Bob's Accounts", output);
            Assert.DoesNotContain("Alice's", output);
            // The personal view's condition value bob becomes the only parameter, @p0.
            Assert.Equal("DECLARE @p0 nvarchar(4000) = N'bob';\nSELECT account.name FROM account WHERE (account.ownerid = @p0);", SavedSql(output));
            Assert.Contains("There is no view with that number.", output);
            // The count of continue prompts must match the number of times the typed input passes
            // a continue prompt.
            Assert.Equal(3, Regex.Matches(output, "Press <1> to continue").Count);
        }

        [Fact]
        public void WrongPasswordIsRefusedAndListsNothing()
        {
            // BackEnd.exe must exit with code 1 once the server rejects the password.
            string output = Run("1\rlocalhost:5555\rhttp\ralice\rbob-pass\r", 1);

            Assert.Contains("The user name or password is incorrect.", output);
            Assert.DoesNotContain("The following organization(s) are available", output);
        }

        [Fact]
        public void TurnsTheFetchXmlFilePickedInTheDialogIntoSql()
        {
            string fetchFile = Path.Combine(Folder, "query.xml");
            // The link-entity comes before the outer filter, so its filter is translated first.
            // That makes O'Brien% parameter @p0 and puts its filter first in WHERE, with the quote
            // doubled in the declaration. Then statecode 0 becomes @p1, and the null condition
            // adds no parameter.
            File.WriteAllText(fetchFile, "<fetch><entity name='contact'><attribute name='fullname' />"
                + "<link-entity name='account' from='accountid' to='parentcustomerid' alias='a'><attribute name='name' />"
                + "<filter><condition attribute='name' operator='like' value=\"O'Brien%\" /></filter></link-entity>"
                + "<filter type='or'><condition attribute='statecode' operator='eq' value='0' /><condition attribute='lastname' operator='null' /></filter>"
                + "<order attribute='fullname' descending='true' /></entity></fetch>");

            // A cancelled dialog saves nothing and goes on to the continue prompt.
            string cancelled = Run(string.Format(SignInToFabrikam, "alice") + "1\r2\r", 0, () =>
            {
                // Waits until a visible window named Open appears, then Escape closes it without a
                // file.
                Xdotool("search --sync --onlyvisible --name Open");
                Xdotool("key Escape");
            });
            Assert.DoesNotContain("SQL saved", cancelled);

            string output = Run(string.Format(SignInToFabrikam, "alice") + "1\r2\r", 0, () =>
            {
                Xdotool("search --sync --onlyvisible --name Open");
                // Types the full path of the file into the dialog, and Return opens it.
                Xdotool("type " + fetchFile);
                Xdotool("key Return");
            });

            Assert.Equal("DECLARE @p0 nvarchar(4000) = N'O''Brien%';\nDECLARE @p1 nvarchar(4000) = N'0';\n"
                + "SELECT contact.fullname, a.name FROM contact INNER JOIN account AS a ON a.accountid = contact.parentcustomerid"
                + " WHERE (a.name LIKE @p0) AND (contact.statecode = @p1 OR contact.lastname IS NULL) ORDER BY contact.fullname DESC;", SavedSql(output));
        }

        [Fact]
        public void SignsInToIfdOverHttpsWithAnEmptyHomeRealm()
        {
            // The first organization number is past the list, so it is asked for again.
            string output = Run("2\rlocalhost:5556\r\ralice\ralice-pass\r3\r2\r2\raccount\r2\r2\r", 0);

            Assert.Contains("<2> Fabrikam Inc", output);
            Assert.Contains("Please enter a number from the list: ", output);
            Assert.Contains("2 All Accounts", output);
        }
    }
}
