/*
 * Each start or resume notification creates a new handler and calls its Handle.
 */
namespace Zenratec.Hdp.Timeback.Events
{
	internal static class PowerEvents
	{
		public static void OnStarted()
		{
			new PowerOnEventHandler().Handle();
		}

		public static void OnResumed()
		{
			new ResumeSuspendEventHandler().Handle();
		}
	}
}
