/*
 * Passes control to Topshelf, which builds one MyService, calls its Start and Stop as the host
 * starts and stops, and registers it to run as LocalSystem under a fixed service name, display
 * name and description.
 */
using Topshelf;

namespace GroupMembershipExpiration.WindowsService
{
    static class ConfigureService
    {
        static internal void Configure()
        {
            HostFactory.Run(configure =>
            {
                configure.Service<MyService>(service =>
                {
                    service.ConstructUsing(s => new MyService());
                    service.WhenStarted(s => s.Start());
                    service.WhenStopped(s => s.Stop());
                });
                configure.RunAsLocalSystem();

                configure.SetServiceName("GroupMembershipExpiration.WindowsService");
                configure.SetDisplayName("GroupMembershipExpiration.WindowsService");
                configure.SetDescription("GroupMembershipExpiration Windows Service");
            });
        }
    }
}
