using DaldeVia;
using DaldeVia.Models;
using System.Collections.Generic;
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
    }
}
