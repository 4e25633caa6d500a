/*
 * A group's name and description, as listed for one user.
 */
namespace DaldeVia.Models
{
    public class Group
    {
        public string GroupName;
        public string GroupDescription;
    }
}
