/*
 * Log entries are turned into text by ToString for ApplicationLog.WriteInfo.
 */
namespace Oblatix.CyveTor.Shared.Logging.LogEntries
{
	public abstract class LogEntry
	{
	}

	public class ApplicationStopLogEntry : LogEntry
	{
		public override string ToString()
		{
			return "Application stopped.";
		}
	}
}
