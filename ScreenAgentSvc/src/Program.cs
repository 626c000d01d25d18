using System.ServiceProcess;

namespace ScreenAgentSvc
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
				new SAService() 
			};
            // Blocks until the service stops. It only works when the Service Control Manager
            // launches the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
