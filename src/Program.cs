using System.ServiceProcess;

namespace HazelWebAccessService
{
    /// <summary>
    /// Entry point that hosts FileManager under the Windows service control manager.
    /// </summary>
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
                new FileManager()
            };
            // Blocks until the service stops. It must be started by the service controller, not
            // run directly.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
