/*
 * Entry point; all hosting setup happens in ConfigureService.Configure.
 */
namespace GroupMembershipExpiration.WindowsService
{
    class Program
    {
        static void Main(string[] args)
        {
            ConfigureService.Configure();
        }
    }
}
