/*
 * Starts the process as a Windows service that hosts a single TF2_Monitor instance.
 */
using System.ServiceProcess;

namespace Calritor.TimeFlash.Monitor
{
	static class Program {

		static void Main() {
			// Blocks until the service controller stops the service.
			ServiceBase.Run(new ServiceBase[] { new TF2_Monitor() });
		}
	}
}
