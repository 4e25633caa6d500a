/*
 * Integration tests for ActiveDirectory against the test domain that Domain describes. Each test
 * makes its own users and groups through samba-tool with random name suffixes, works on them
 * through ActiveDirectory, and checks the results together with the out message and the out level.
 * A query on an unknown name is expected to return false with level 2, and write methods given
 * false are expected to report what they would do, marked "(Not Real)" or "(No Commit)".
 * DomainNamesAreConverted is the only test that needs no domain.
 */
using DaldeVia;
using DaldeVia.Models;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Because UniqueName adds eight hex characters of a new GUID to every name, the tests can
    /// share one domain without clashing or cleaning up.
    /// </summary>
    public class ActiveDirectoryTests
    {
        [Fact]
        public void GenericMembersAreListedAndRemovedOnce()
        {
            DomainInfo domain = Domain.Info();
            string group = Domain.CreateGroup("generic");
            string user = Domain.CreateUser("member");
            Domain.SambaTool("group", "addmembers", group, user);

            List<GenericGroupMember> members = ActiveDirectory.GenericGetGroupMembers(domain, group);
            GenericGroupMember member = Assert.Single(members);
            Assert.Equal(group, member.GroupName);
            Assert.Equal(user, member.sAMAccountName);
            // samba-tool places a new user in the Users container with its name as the CN, so the
            // expected DN is built from that name.
            Assert.Equal("CN=" + user + ",CN=Users," + domain.DN, member.DistinguishedName);

            // The first removal returns true, the second false because the member is already gone,
            // and an unknown group lists as empty rather than failing.
            Assert.True(ActiveDirectory.GenericRemoveGroupMember(domain, group, member.DistinguishedName));
            Assert.Empty(ActiveDirectory.GenericGetGroupMembers(domain, group));
            Assert.False(ActiveDirectory.GenericRemoveGroupMember(domain, group, member.DistinguishedName));
            Assert.Empty(ActiveDirectory.GenericGetGroupMembers(domain, Domain.UniqueName("missing")));
        }

        [Fact]
        public void DomainNamesAreConverted()
        {
            // The host part of the LDAP path is dropped and each DC component becomes one label:
            // "DC=corp,DC=example,DC=test" gives "corp.example.test".
            Assert.Equal("corp.example.test", ActiveDirectory.GetFQDN("LDAP://localhost/DC=corp,DC=example,DC=test"));
            // The first label is expected whatever the input form: a DN, a dotted FQDN, a single
            // DC component or a bare name all give "corp".
            Assert.Equal("corp", ActiveDirectory.GetNetBios("DC=corp,DC=example,DC=test"));
            Assert.Equal("corp", ActiveDirectory.GetNetBios("corp.example.test"));
            Assert.Equal("corp", ActiveDirectory.GetNetBios("DC=corp"));
            Assert.Equal("corp", ActiveDirectory.GetNetBios("corp"));
            Assert.Equal("LDAP://corp.example.test/DC=corp,DC=example,DC=test", ActiveDirectory.ConvertFQDNToPath("corp.example.test"));
            // Spaces and parentheses are dropped: "Head Office (NY)" gives "HeadOfficeNY".
            Assert.Equal("HeadOfficeNY", ActiveDirectory.SiteSafeName("Head Office (NY)"));
        }

        [Fact]
        public void ManagerWithoutMailKeepsItsName()
        {
            DomainInfo domain = Domain.Info();
            string manager = Domain.CreateUser("manager");
            // The user gets a mail address and the manager none, so only the manager's address is
            // missing.
            string user = Domain.CreateUser("managed", "--mail-address=" + "managed@corp.example.test");
            SetManager(user, manager);

            // The out message becomes the assertion's failure text, so a failed lookup shows its
            // reason.
            Assert.True(ActiveDirectory.GetUsersWithManages(domain, out List<User> users, out string message, out int level), message);
            User found = users.Single(u => u.UserName == user);
            Assert.Equal("managed@corp.example.test", found.UserEMailAddress);
            Assert.Equal(manager, found.ManagerUserName);
            // A manager without mail is expected to give an empty string, not null, while the
            // manager's name is still filled in.
            Assert.Equal("", found.ManagerEMailAddress);
        }

        [Fact]
        public void AuthorizationGroupsIncludeNestedOnes()
        {
            string user = Domain.CreateUser("nested");
            string inner = Domain.CreateGroup("inner");
            string outer = Domain.CreateGroup("outer");
            Domain.SambaTool("group", "addmembers", inner, user);
            Domain.SambaTool("group", "addmembers", outer, inner);

            // outer holds the user only through inner, so outer appears only if the lookup follows
            // nested membership; the names compared are those of the found groups.
            List<string> groups = ActiveDirectory.GetGroups(user).Select(g => g.Name).ToList();
            Assert.Contains(inner, groups);
            Assert.Contains(outer, groups);
            // An unknown user is expected to give an empty result rather than throw.
            Assert.Empty(ActiveDirectory.GetGroups(Domain.UniqueName("nobody")));
        }

        /// <summary>
        /// Writes the manager attribute as the manager's DN through an entry bound with the domain
        /// account; CommitChanges sends the change, and without it the value stays in the entry's
        /// local cache.
        /// </summary>
        static void SetManager(string user, string manager)
        {
            using (DirectoryEntry entry = Domain.Entry(user))
            {
                entry.Properties["manager"].Value = Domain.DN(manager);
                entry.CommitChanges();
            }
        }

        [Fact]
        public void UserQueriesAnswerForAKnownUserOnly()
        {
            DomainInfo domain = Domain.Info();
            string manager = Domain.CreateUser("boss");
            // --use-username-as-cn makes the CN equal to the username, so Domain.DN and SetManager
            // find this entry; the given name and surname feed the identity text.
            string user = Domain.CreateUser("query", "--given-name=Ada", "--surname=Lovelace", "--use-username-as-cn");
            string group = Domain.CreateGroup("query");
            Domain.SambaTool("group", "addmembers", group, user);
            SetManager(user, manager);

            Assert.True(ActiveDirectory.GetUsers(domain, out List<string> users, out string message, out int level), message);
            Assert.Contains(user, users);
            Assert.True(ActiveDirectory.GeUserIdentity(domain, user, out string identity, out message, out level), message);
            // The expected identity is "given name surname - (account name)", here "Ada Lovelace -
            // (" followed by the username and ")".
            Assert.Equal("Ada Lovelace - (" + user + ")", identity);
            Assert.True(ActiveDirectory.GeUserGroups(domain, user, out List<Group> groups, out message, out level), message);
            // The group was created without a description, so "No Description" is expected in its
            // place.
            Assert.Equal("No Description", Assert.Single(groups, g => g.GroupName == group).GroupDescription);
            Assert.True(ActiveDirectory.GeUserManagerName(domain, user, out string managerName, out message, out level), message);
            // The manager is expected by account name, not by the DN stored in the attribute.
            Assert.Equal(manager, managerName);

            string unknown = Domain.UniqueName("nobody");
            // Each of the three queries must fail on the unknown name and set level 2.
            Assert.False(ActiveDirectory.GeUserIdentity(domain, unknown, out identity, out message, out level));
            Assert.Equal(2, level);
            Assert.False(ActiveDirectory.GeUserGroups(domain, unknown, out groups, out message, out level));
            Assert.Equal(2, level);
            Assert.False(ActiveDirectory.GeUserManagerName(domain, unknown, out managerName, out message, out level));
            Assert.Equal(2, level);
        }

        [Fact]
        public void UserChecksMatchLiterallyAndByContainerOrGroup()
        {
            DomainInfo domain = Domain.Info();
            string user = Domain.CreateUser("check");
            string group = Domain.CreateGroup("check");
            Domain.SambaTool("group", "addmembers", group, user);

            // True means the user is absent, so an existing user gives false.
            Assert.False(ActiveDirectory.UserDoesNotExist(domain, user, out string message, out int level));
            Assert.True(ActiveDirectory.UserDoesNotExist(domain, Domain.UniqueName("nobody"), out message, out level));
            // '*' is escaped in the filter, so it is no wildcard.
            Assert.True(ActiveDirectory.UserDoesNotExist(domain, user.Substring(0, 6) + "*", out message, out level));
            // The level checked here is the one left by the wildcard lookup, which found no match.
            Assert.Equal(2, level);

            using (DirectoryEntry entry = Domain.Entry(user))
            {
                // True when any item of the list matches; this list holds an empty item and the
                // Users container DN in lower case.
                Assert.True(ActiveDirectory.EntryInDN(entry, new List<string> { "", "cn=users," + domain.DN }));
                // A group DN counts as well: the user is a member of this group, so the check
                // passes.
                Assert.True(ActiveDirectory.EntryInDN(entry, new List<string> { Domain.DN(group) }));
                // The user is neither in this container nor in a group with this DN, so false is
                // expected.
                Assert.False(ActiveDirectory.EntryInDN(entry, new List<string> { "OU=Domain Controllers," + domain.DN }));
            }
        }

        [Fact]
        public void DomainControllerIsListedWithItsServer()
        {
            List<Computer> computers = new List<Computer>();
            Assert.True(ActiveDirectory.GetComputers("localhost/OU=Domain Controllers," + Domain.Info().DN, ref computers));
            Computer controller = Assert.Single(computers);
            // The expected DN is rebuilt from ComputerName, so ComputerName must equal the
            // controller's CN.
            Assert.Equal("CN=" + controller.ComputerName + ",OU=Domain Controllers," + Domain.Info().DN, controller.DistinguishedName);
        }

        [Fact]
        public void DryRunsReportWithoutChanging()
        {
            DomainInfo domain = Domain.Info();
            string user = Domain.CreateUser("dry");
            string usersPath = "ldap://" + domain.FQDN + "/CN=Users," + domain.DN;
            string newParent = "LDAP://" + domain.FQDN + "/OU=Elsewhere," + domain.DN;
            // The mixed-case "ou=Dept" is expected back verbatim in the message.
            string path = "LDAP://" + domain.FQDN + "/OU=Team,ou=Dept," + domain.DN;

            Assert.True(ActiveDirectory.CreateOU(domain, false, path, out string message, out int level), message);
            Assert.Equal("Organizational Unit " + path + " was created successfully (Not Real)", message);
            Assert.True(ActiveDirectory.CreateSite(domain, false, "DrySite", out message, out level), message);
            Assert.Equal("Site DrySite was created successfully (Not Real)", message);
            Assert.True(ActiveDirectory.CreateSubnet(domain, false, "DrySite", "10.9.8.0/24", out message, out level), message);
            Assert.Equal("Subnet 10.9.8.0/24 in site DrySite was created successfully (Not Real)", message);

            Assert.True(ActiveDirectory.MoveUser(domain, false, user, newParent, out message, out level), message);
            // A move message has three tab-separated parts: the text, the entry's old parent path
            // and the new parent as given.
            Assert.Equal("User " + user + " was moved successfully (No Commit)\t" + usersPath + "\t" + newParent, message);
            Assert.False(ActiveDirectory.MoveUser(domain, false, Domain.UniqueName("nobody"), newParent, out message, out level));
            Assert.Equal(2, level);

            List<Computer> computers = new List<Computer>();
            ActiveDirectory.GetComputers("localhost/OU=Domain Controllers," + domain.DN, ref computers);
            // The controller found above serves as a computer that exists, so the dry move can
            // succeed.
            string controller = computers[0].ComputerName;
            Assert.True(ActiveDirectory.MoveComputer(domain, false, controller, newParent, out message, out level), message);
            Assert.Equal("Computer " + controller + " was moved successfully (No Commit)\tldap://" + domain.FQDN + "/OU=Domain Controllers," + domain.DN + "\t" + newParent, message);
            Assert.False(ActiveDirectory.MoveComputer(domain, false, Domain.UniqueName("nobody"), newParent, out message, out level));
            Assert.Equal(2, level);

            Assert.True(ActiveDirectory.DisableUser(domain, false, user, out message, out level), message);
            // "was disable" is the expected wording, and a successful dry run sets level 0.
            Assert.Equal("User " + user + " was disable successfully (No Commit)", message);
            Assert.Equal(0, level);
        }

        [Fact]
        public void AddToGroupAddsOnce()
        {
            string user = Domain.CreateUser("add");
            string group = Domain.CreateGroup("add");
            // The second call adds a member who is already there, so it is expected to return
            // false; samba-tool then confirms the membership.
            Assert.True(ActiveDirectory.AddToGroup(Domain.Entry(group), Domain.DN(user)));
            Assert.False(ActiveDirectory.AddToGroup(Domain.Entry(group), Domain.DN(user)));
            Assert.Contains(user, Domain.SambaTool("group", "listmembers", group));
        }
    }
}
