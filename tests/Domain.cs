using DaldeVia;
using DaldeVia.Models;
using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// The stand-in domain that stubs/samba-dc.sh runs: its DomainInfo read from App.config as
    /// the service reads it, and samba-tool on its database for the tests' own users and groups.
    /// </summary>
    static class Domain
    {
        public static DomainInfo Info()
        {
            DomainInfo info = new DomainInfo();
            info.DN = (string)Config.GetValue("DN", "", Config.ConfigValueType.String);
            info.FQDN = (string)Config.GetValue("FQDN", "", Config.ConfigValueType.String);
            info.NetBIOS = (string)Config.GetValue("NetBIOS", "", Config.ConfigValueType.String);
            info.UserName = (string)Config.GetValue("UserName", "", Config.ConfigValueType.String);
            info.Password = (string)Config.GetValue("Password", "", Config.ConfigValueType.String, "<password-decryption-key>");
            return info;
        }

        /// <summary>
        /// Runs samba-tool against the domain's database; its output, or an exception when it fails.
        /// </summary>
        public static string SambaTool(params string[] args)
        {
            string dir = Environment.GetEnvironmentVariable("SAMBA_DC_DIR")
                ?? throw new InvalidOperationException("Run the tests through stubs/samba-dc.sh");
            ProcessStartInfo start = new ProcessStartInfo("samba-tool", string.Join(" ", args) + " -H " + dir + "/private/sam.ldb");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("samba-tool " + args[0] + " " + args[1] + ": " + error);
                }
                return output;
            }
        }

        public static string UniqueName(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static string CreateUser(string prefix, params string[] attributes)
        {
            string name = UniqueName(prefix);
            SambaTool("user", "create", name, "--random-password", string.Join(" ", attributes));
            return name;
        }

        public static string CreateGroup(string prefix)
        {
            string name = UniqueName(prefix);
            SambaTool("group", "add", name);
            return name;
        }

        /// <summary>
        /// The entry of a user or group of the Users container, bound with the domain's credentials.
        /// </summary>
        public static DirectoryEntry Entry(string name)
        {
            DomainInfo info = Info();
            return new DirectoryEntry("LDAP://" + info.FQDN + "/" + DN(name), info.NetBIOS + "\\" + info.UserName, info.Password);
        }

        public static string DN(string name)
        {
            return "CN=" + name + ",CN=Users," + Info().DN;
        }

        /// <summary>
        /// Polls condition until it holds or the seconds have passed.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) { return false; }
                Thread.Sleep(200);
            }
            return true;
        }
    }
}
