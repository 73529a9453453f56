using System.ServiceProcess;

namespace Solnenia.Services
{
	/// <summary>
	/// Starts the service.
	/// </summary>
	public class Program
	{
		/// <summary>
		/// Hands the TaskManager service to the service control manager.
		/// </summary>
		public static void Main()
		{
			ServiceBase.Run(new TaskManager());
		}
	}
}
