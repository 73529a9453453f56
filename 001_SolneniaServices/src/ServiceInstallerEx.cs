using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;

namespace Solnenia.Services
{
	/// <summary>
	/// A ServiceInstaller that also sets the service's recovery actions once it is installed.
	/// </summary>
	public class ServiceInstallerEx : ServiceInstaller
	{
		/// <summary>
		/// sc's names for the RecoverAction values, which are the SC_ACTION_TYPE codes.
		/// </summary>
		private static readonly string[] ActionNames = new string[] { "", "restart", "reboot", "run" };

		private int _failCountResetTime;
		private List<FailureAction> _failureActions = new List<FailureAction>();

		/// <summary>
		/// Seconds without a failure before the failure count returns to zero.
		/// </summary>
		public int FailCountResetTime
		{
			get { return _failCountResetTime; }
			set { _failCountResetTime = value; }
		}

		/// <summary>
		/// The actions for the first, second and later failures.
		/// </summary>
		public List<FailureAction> FailureActions
		{
			get { return _failureActions; }
		}

		/// <summary>
		/// Installs the service, then sets its recovery actions.
		/// </summary>
		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);

			string actions = "";

			foreach(FailureAction action in _failureActions)
			{
				if(actions.Length > 0)
				{
					actions += "/";
				}
				actions += ActionNames[(int)action.Type] + "/" + action.Delay;
			}
			ServiceUtil.Sc("failure \"" + ServiceName + "\" reset= " + _failCountResetTime + " actions= " + actions);
		}
	}
}
