using System.ServiceProcess;

namespace Tallavel.AgentShellService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new AgentShellService()
            };
            // Blocks until every listed service has stopped.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
