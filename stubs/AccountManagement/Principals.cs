// Stand-in for System.DirectoryServices.AccountManagement, which Mono does not have. It holds only
// what ActiveDirectory.GetGroups calls and does the work over System.DirectoryServices: the domain
// is the process's default directory, bound with the process's own credentials.
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain
    }

    public class PrincipalContext
    {
        internal readonly DirectoryEntry Root;

        /// <summary>
        /// The current domain: the default naming context of the default directory host.
        /// </summary>
        public PrincipalContext(ContextType contextType)
        {
            Root = new DirectoryEntry();
        }

        internal List<SearchResult> Search(string filter)
        {
            List<SearchResult> results = new List<SearchResult>();
            using (DirectorySearcher search = new DirectorySearcher(Root, filter))
            {
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("sAMAccountName");
                search.PropertiesToLoad.Add("distinguishedName");
                search.PropertiesToLoad.Add("groupType");
                foreach (SearchResult result in search.FindAll())
                {
                    results.Add(result);
                }
            }
            return results;
        }

        /// <summary>
        /// Escapes a value for an LDAP filter (RFC 4515), so it matches literally.
        /// </summary>
        internal static string Escape(string value)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0')
                {
                    escaped.AppendFormat("\\{0:x2}", (int)c);
                }
                else
                {
                    escaped.Append(c);
                }
            }
            return escaped.ToString();
        }
    }

    public class Principal
    {
        public string Name { get; private set; }
        public string SamAccountName { get; private set; }
        public string DistinguishedName { get; private set; }
        internal PrincipalContext Context { get; private set; }

        internal void Load(PrincipalContext context, SearchResult result)
        {
            Context = context;
            Name = Value(result, "cn");
            SamAccountName = Value(result, "sAMAccountName");
            DistinguishedName = Value(result, "distinguishedName");
        }

        internal static string Value(SearchResult result, string attribute)
        {
            return result.Properties.Contains(attribute) ? result.Properties[attribute][0].ToString() : null;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class GroupPrincipal : Principal
    {
    }

    public class UserPrincipal : Principal
    {
        /// <summary>
        /// The user whose sAMAccountName, userPrincipalName or distinguishedName is identityValue;
        /// null when there is none.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            string value = PrincipalContext.Escape(identityValue);
            foreach (SearchResult result in context.Search("(&(objectCategory=person)(objectClass=user)(|(sAMAccountName=" + value + ")(userPrincipalName=" + value + ")(distinguishedName=" + value + ")))"))
            {
                UserPrincipal user = new UserPrincipal();
                user.Load(context, result);
                return user;
            }
            return null;
        }

        /// <summary>
        /// The security groups the user is in, directly or through other groups.
        /// </summary>
        public PrincipalSearchResult<Principal> GetAuthorizationGroups()
        {
            List<Principal> groups = new List<Principal>();
            foreach (SearchResult result in Context.Search("(&(objectCategory=group)(member:1.2.840.113556.1.4.1941:=" + PrincipalContext.Escape(DistinguishedName) + "))"))
            {
                // A security group has the 0x80000000 bit of groupType set.
                string groupType = Value(result, "groupType");
                if (groupType != null && (Convert.ToInt64(groupType) & 0x80000000L) != 0)
                {
                    GroupPrincipal group = new GroupPrincipal();
                    group.Load(Context, result);
                    groups.Add(group);
                }
            }
            return new PrincipalSearchResult<Principal>(groups);
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>
    {
        readonly List<T> items;

        internal PrincipalSearchResult(List<T> items)
        {
            this.items = items;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}
