using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using BRIVARA.ConnectAgent.Core.Service;
using BRIVARA.ConnectAgent.ServiceHost;

namespace BRIVARA.ConnectAgent
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
#if WINDOWS
            if (Array.IndexOf(args, "--service") < 0)
            {
                using var service = new ConnectAgentService();
                new System.Windows.Application().Run(new Views.MainWindow(service));
                return;
            }
#endif
            Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureServices(services =>
                {
                    services.AddSingleton<ConnectAgentService>();
                    services.AddHostedService<WindowsServiceWorker>();
                })
                .Build()
                .Run();
        }
    }
}
