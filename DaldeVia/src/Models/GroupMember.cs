/*
 * One group member's name, kind and domain, each kept as text.
 */
namespace DaldeVia.Models
{
    public class GroupMember
    {
        public string GroupMemberName;
        public string Type;
        public string Domain;
    }
}
