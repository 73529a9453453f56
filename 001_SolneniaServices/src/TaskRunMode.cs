/*
 * Task run modes, numbered 1 to 6, with no zero member.
 */
namespace Solnenia.Services
{
	public enum TaskRunMode 
	{
		Disabled = 1,
		SingleCall = 2,
		Singleton  = 3,
		Service = 4,
		TimerLoop = 5,
		DatabaseTimerLoop = 6
	}
}
