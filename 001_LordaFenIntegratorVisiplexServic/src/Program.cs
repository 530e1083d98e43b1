using System.ServiceProcess;

namespace LordaFen.Integrator.VisiplexService
{
    static class Program
    {
        /// <summary> 
        /// The main entry point for the application.
        /// </summary> 
        static void Main()
        {
            // Runs the single IntegrationService under the Service Control Manager.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new IntegrationService() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
