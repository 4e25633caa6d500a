/*
 * Reads the domain settings from appSettings into a DomainInfo, then asks ActiveDirectory for the
 * identity, groups and manager of the account named by the first command-line argument, printing
 * each answer with its message. The same message and level variables are passed to every call, so
 * each call overwrites what the one before it left.
 */
using DaldeVia;
using DaldeVia.Models;
using System;
using System.Collections.Generic;

namespace UserInfo
{
    /// <summary>
    /// Example: prints a user's identity, groups and manager. Usage: UserInfo.exe USERNAME
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            DomainInfo domainInfo = new DomainInfo();
            domainInfo.DN = (string)Config.GetValue("DN", "", Config.ConfigValueType.String);
            domainInfo.FQDN = (string)Config.GetValue("FQDN", "", Config.ConfigValueType.String);
            domainInfo.NetBIOS = (string)Config.GetValue("NetBIOS", "", Config.ConfigValueType.String);
            domainInfo.UserName = (string)Config.GetValue("UserName", "", Config.ConfigValueType.String);
            // Password is the only setting that is decrypted; an empty Password stays empty
            // because GetValue skips decryption for an empty value.
            domainInfo.Password = (string)Config.GetValue("Password", "", Config.ConfigValueType.String, "<password-decryption-key>");

            string message;
            int level;
            // The result variable is declared inline; message and level are shared with the two
            // later calls.
            ActiveDirectory.GeUserIdentity(domainInfo, args[0], out string identity, out message, out level);
            Console.WriteLine("Identity: {0}\t{1}", identity, message);

            ActiveDirectory.GeUserGroups(domainInfo, args[0], out List<Group> groups, out message, out level);
            Console.WriteLine("Groups:\t{0}", message);
            foreach (Group group in groups)
            {
                Console.WriteLine("\t{0}\t{1}", group.GroupName, group.GroupDescription);
            }

            ActiveDirectory.GeUserManagerName(domainInfo, args[0], out string manager, out message, out level);
            Console.WriteLine("Manager: {0}\t{1}", manager, message);
        }
    }
}
