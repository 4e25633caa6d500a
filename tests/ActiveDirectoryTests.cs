using DaldeVia;
using DaldeVia.Models;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Xunit;

namespace Tests
{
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
            Assert.Equal("CN=" + user + ",CN=Users," + domain.DN, member.DistinguishedName);

            Assert.True(ActiveDirectory.GenericRemoveGroupMember(domain, group, member.DistinguishedName));
            Assert.Empty(ActiveDirectory.GenericGetGroupMembers(domain, group));
            Assert.False(ActiveDirectory.GenericRemoveGroupMember(domain, group, member.DistinguishedName));
            Assert.Empty(ActiveDirectory.GenericGetGroupMembers(domain, Domain.UniqueName("missing")));
        }

        [Fact]
        public void DomainNamesAreConverted()
        {
            Assert.Equal("corp.example.test", ActiveDirectory.GetFQDN("LDAP://localhost/DC=corp,DC=example,DC=test"));
            Assert.Equal("corp", ActiveDirectory.GetNetBios("DC=corp,DC=example,DC=test"));
            Assert.Equal("corp", ActiveDirectory.GetNetBios("corp.example.test"));
            Assert.Equal("corp", ActiveDirectory.GetNetBios("DC=corp"));
            Assert.Equal("corp", ActiveDirectory.GetNetBios("corp"));
            Assert.Equal("LDAP://corp.example.test/DC=corp,DC=example,DC=test", ActiveDirectory.ConvertFQDNToPath("corp.example.test"));
            Assert.Equal("HeadOfficeNY", ActiveDirectory.SiteSafeName("Head Office (NY)"));
        }

        [Fact]
        public void ManagerWithoutMailKeepsItsName()
        {
            DomainInfo domain = Domain.Info();
            string manager = Domain.CreateUser("manager");
            string user = Domain.CreateUser("managed", "--mail-address=" + "managed@corp.example.test");
            using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + domain.FQDN + "/CN=" + user + ",CN=Users," + domain.DN, domain.NetBIOS + "\\" + domain.UserName, domain.Password))
            {
                entry.Properties["manager"].Value = "CN=" + manager + ",CN=Users," + domain.DN;
                entry.CommitChanges();
            }

            Assert.True(ActiveDirectory.GetUsersWithManages(domain, out List<User> users, out string message, out int level), message);
            User found = users.Single(u => u.UserName == user);
            Assert.Equal("managed@corp.example.test", found.UserEMailAddress);
            Assert.Equal(manager, found.ManagerUserName);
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

            List<string> groups = ActiveDirectory.GetGroups(user).Select(g => g.Name).ToList();
            Assert.Contains(inner, groups);
            Assert.Contains(outer, groups);
            Assert.Empty(ActiveDirectory.GetGroups(Domain.UniqueName("nobody")));
        }
    }
}
