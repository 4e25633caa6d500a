/*
 * Plain holder for one computer's name, distinguished name and operating system.
 */
namespace DaldeVia.Models
{
    public class Computer
    {
        public string ComputerName;
        public string DistinguishedName;
        public string OperatingSystem;
    }
}
