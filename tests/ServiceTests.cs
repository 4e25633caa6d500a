using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service runs as its own program under mono, in a terminal (script) so that Ctrl+C
    /// reaches it as it does from a console. The terminal gets a type of its own: with none or
    /// "dumb" (as under CI) mono does not treat it as a console and Ctrl+C kills the program.
    /// The shell that script starts execs mono: a shell left waiting (dash, when SHELL is unset,
    /// as under CI) dies of the Ctrl+C itself, and script reports that as the exit code.
    /// </summary>
    public class ServiceTests
    {
        const string Program = "GroupMembershipExpiration.WindowsService.exe";

        sealed class RunningService : IDisposable
        {
            readonly Process process;
            readonly StringBuilder output = new StringBuilder();
            public readonly string Folder;

            public RunningService(string program, string folder)
            {
                Folder = folder;
                ProcessStartInfo start = new ProcessStartInfo("script", "-qfec \"exec mono '" + program + "'\" /dev/null");
                start.WorkingDirectory = folder;
                start.UseShellExecute = false;
                start.RedirectStandardInput = true;
                start.RedirectStandardOutput = true;
                start.EnvironmentVariables["TERM"] = "xterm";
                process = Process.Start(start);
                process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
                process.BeginOutputReadLine();
            }

            public string Output { get { lock (output) { return output.ToString(); } } }

            /// <summary>
            /// Presses Ctrl+C and gives the program's exit code, or -1 when it does not exit.
            /// </summary>
            public int Stop()
            {
                process.StandardInput.Write("\x03");
                process.StandardInput.Flush();
                if (!process.WaitForExit(30000)) { return -1; }
                process.WaitForExit();
                return process.ExitCode;
            }

            public void Dispose()
            {
                if (!process.HasExited) { process.Kill(); }
                process.Dispose();
                Directory.Delete(Folder, true);
            }
        }

        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Domain.UniqueName("service"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void ServiceRunsUntilCtrlC()
        {
            using (RunningService service = new RunningService(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Program), NewFolder()))
            {
                Assert.True(Domain.WaitFor(() => service.Output.Contains("is running. Press Ctrl+C to stop."), 30), service.Output);
                Assert.Equal(0, service.Stop());
                Assert.Contains("has stopped.", service.Output);
            }
        }

        [Fact]
        public void ExpiredMembersAreRecordedThenRemovedFromTheGroup()
        {
            // Two groups, so that each group's pass keeps the other's records.
            string group = Domain.CreateGroup("expiry");
            string user = Domain.CreateUser("expiry");
            Domain.SambaTool("group", "addmembers", group, user);
            string otherGroup = Domain.CreateGroup("expiry");
            Domain.SambaTool("group", "addmembers", otherGroup, Domain.CreateUser("expiry"));

            // A copy of the program with its own settings: the test domain, a pass every second,
            // no allowed minutes and the new groups.
            string folder = NewFolder();
            foreach (string file in new[] { Program, "DaldeVia.dll", "Topshelf.dll", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            }
            StringBuilder settings = new StringBuilder("<configuration><appSettings>");
            foreach (string key in new[] { "DN", "FQDN", "NetBIOS", "UserName", "Password" })
            {
                settings.AppendFormat("<add key=\"{0}\" value=\"{1}\" />", key, ConfigurationManager.AppSettings[key]);
            }
            settings.AppendFormat("<add key=\"HistoryFile\" value=\"history/history.json\" /><add key=\"Interval\" value=\"1\" /><add key=\"AllowedNumberOfMinutes\" value=\"0\" /><add key=\"Groups\" value=\"{0};{1}\" />", group, otherGroup);
            File.WriteAllText(Path.Combine(folder, Program + ".config"), settings.Append("</appSettings></configuration>").ToString());
            // The history folder is made only once a pass has failed for want of it.
            string historyFile = Path.Combine(folder, "history", "history.json");

            using (RunningService service = new RunningService(Path.Combine(folder, Program), folder))
            {
                Assert.True(Domain.WaitFor(() => service.Output.Split(new[] { "Heartbeat" }, StringSplitOptions.None).Length > 2, 30), "a failed pass is followed by another\n" + service.Output);
                Directory.CreateDirectory(Path.GetDirectoryName(historyFile));
                Assert.True(Domain.WaitFor(() => File.Exists(historyFile) && File.ReadAllText(historyFile).Contains("CN=" + user + ","), 30), "the next pass records the member\n" + service.Output);
                Assert.True(Domain.WaitFor(() => !Domain.SambaTool("group", "listmembers", group).Contains(user), 30), "a later pass removes the member\n" + service.Output);
                Assert.Equal(0, service.Stop());
            }
        }
    }
}
