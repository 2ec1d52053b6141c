/*
 * Writes each entry as one line to server-yyyyMMdd.log, named after the local date at the time of
 * writing. It also hands out loggers that pass their category and formatted message to the same
 * Write method.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Shared.Logging
{
	/// <summary>
	/// Appends log lines to one file a day in the logs directory; also the web host's logger
	/// provider.
	/// </summary>
	public class FileLoggerWriter : ILoggerProvider
	{
		public FileLoggerWriter([NotNull] string logsDir)
		{
			_logsDir = logsDir;
		}

		public void Write([NotNull] string level, [NotNull] string category, [NotNull] string message)
		{
			var now = DateTime.Now;
			// The lock serializes appends from all loggers; the directory is created on each
			// write, so the write still succeeds after the directory is removed.
			lock (_syncRoot)
			{
				Directory.CreateDirectory(_logsDir);
				File.AppendAllText(Path.Combine(_logsDir, "server-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
					now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + category + ": " + message + Environment.NewLine);
			}
		}

		public ILogger CreateLogger(string categoryName)
		{
			return new FileLogger(this, categoryName);
		}

		public void Dispose()
		{
		}

		class FileLogger : ILogger
		{
			public FileLogger(FileLoggerWriter writer, string category)
			{
				_writer = writer;
				_category = category;
			}

			/// <summary>
			/// Scopes are not supported; null is returned.
			/// </summary>
			public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

			/// <summary>
			/// Debug and Trace entries are dropped.
			/// </summary>
			public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

			public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
			{
				if (IsEnabled(logLevel))
				{
					// When an exception is given, it follows the message on the next line.
					_writer.Write(logLevel.ToString(), _category, formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception));
				}
			}

			readonly FileLoggerWriter _writer;
			readonly string _category;
		}

		readonly string _logsDir;
		readonly object _syncRoot = new();
	}
}
