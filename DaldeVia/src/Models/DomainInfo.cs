/*
 * Settings for one domain: its names and the account used to bind.
 */
namespace DaldeVia.Models
{
    public class DomainInfo
    {
        public string DN;
        public string FQDN;
        public string NetBIOS;
        public string UserName;
        public string Password;
    }
}
