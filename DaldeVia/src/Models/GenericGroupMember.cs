/*
 * One member of a named group: account name and distinguished name.
 */
namespace DaldeVia.Models
{
    public class GenericGroupMember
    {
        public string GroupName;
        public string sAMAccountName;
        public string DistinguishedName;
    }
}
