/*
 * One member of one group as saved in the history JSON, with its first-seen time.
 */
using System;

namespace GroupMembershipExpiration.WindowsService.Models
{
    public class GroupMember
    {
        public string GroupName;
        public string sAMAccountName;
        public string DistinguishedName;
        public DateTime FirstDateObserved;
    }
}
