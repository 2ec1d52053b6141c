/*
 * Writes application-level information and error entries to the shared file writer under the
 * category Application. Every call does nothing while Writer is null.
 */
using System.Globalization;
using Oblatix.CyveTor.Shared.Logging.LogEntries;

namespace Oblatix.CyveTor.Shared.Logging
{
	public static class ApplicationLog
	{
		/// <summary>
		/// Set by the start; before that, entries go nowhere.
		/// </summary>
		[CanBeNull]
		public static FileLoggerWriter Writer { get; set; }

		public static void WriteInfo([NotNull] string message)
		{
			Writer?.Write("Information", "Application", message);
		}

		public static void WriteInfo([NotNull] string format, params object[] args)
		{
			// Formatted with the invariant culture, so numbers and dates look the same on any
			// machine.
			WriteInfo(string.Format(CultureInfo.InvariantCulture, format, args));
		}

		public static void WriteInfo([NotNull] LogEntry entry)
		{
			WriteInfo(entry.ToString());
		}

		public static void WriteError([NotNull] Exception exception)
		{
			Writer?.Write("Error", "Application", exception.ToString());
		}
	}
}
