/*
 * A user's name and email address, plus the manager's name and email.
 */
namespace DaldeVia.Models
{
    public class User
    {
        public string UserName;
        public string UserEMailAddress;
        public string ManagerUserName;
        public string ManagerEMailAddress;
    }
}
