namespace Solnenia.Services
{
	public enum RecoverAction
	{
		/// <summary>
		/// Values 0 to 3 match the Windows SC_ACTION_TYPE codes for none, restart, reboot and run
		/// command.
		/// </summary>
		None         = 0x00000000,

		/// <summary>
		/// Restart the service. 
		/// </summary>
		Restart      = 0x00000001,

		/// <summary>
		/// Reboot the computer. 
		/// </summary>
		Reboot       = 0x00000002, 

		RunCommand   = 0x00000003
	};
}
