// Stand-in for the Topshelf Windows service host library (not served by the NuGet registry here).
// It holds only what ConfigureService calls and runs the service in the console: it constructs
// the service, starts it, waits for Ctrl+C, then stops it.
using System;
using System.Threading;

namespace Topshelf
{
    public static class HostFactory
    {
        /// <summary>
        /// Configures the host and runs its service until Ctrl+C.
        /// </summary>
        public static void Run(Action<HostConfigurator> configure)
        {
            HostConfigurator host = new HostConfigurator();
            configure(host);
            host.Run();
        }
    }

    public class HostConfigurator
    {
        string serviceName = "";
        string displayName = "";
        string description = "";
        IHostedService service;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            ServiceConfigurator<T> configurator = new ServiceConfigurator<T>();
            configure(configurator);
            service = configurator;
        }

        /// <summary>
        /// In the console the service runs as the user who started it: there is no account to
        /// change.
        /// </summary>
        public void RunAsLocalSystem() { }

        public void SetServiceName(string name) { serviceName = name; }

        public void SetDisplayName(string name) { displayName = name; }

        public void SetDescription(string text) { description = text; }

        internal void Run()
        {
            using (ManualResetEvent stopRequested = new ManualResetEvent(false))
            {
                ConsoleCancelEventHandler onCancel = (sender, e) =>
                {
                    // The process is kept alive so the service can be stopped in order.
                    e.Cancel = true;
                    stopRequested.Set();
                };
                Console.CancelKeyPress += onCancel;
                service.Start(serviceName);
                Console.WriteLine("{0} ({1}) is running. Press Ctrl+C to stop.", displayName, description);
                stopRequested.WaitOne();
                service.Stop();
                Console.CancelKeyPress -= onCancel;
                Console.WriteLine("{0} has stopped.", displayName);
            }
        }
    }

    interface IHostedService
    {
        void Start(string serviceName);
        void Stop();
    }

    public class ServiceConfigurator<T> : IHostedService where T : class
    {
        Func<string, T> factory;
        Action<T> started;
        Action<T> stopped;
        T instance;

        /// <summary>
        /// The factory is given the service name.
        /// </summary>
        public void ConstructUsing(Func<string, T> serviceFactory) { factory = serviceFactory; }

        public void WhenStarted(Action<T> start) { started = start; }

        public void WhenStopped(Action<T> stop) { stopped = stop; }

        void IHostedService.Start(string serviceName)
        {
            instance = factory(serviceName);
            started(instance);
        }

        void IHostedService.Stop()
        {
            stopped(instance);
        }
    }
}
