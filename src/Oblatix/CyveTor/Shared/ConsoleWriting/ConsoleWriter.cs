/*
 * Routes console messages through a swappable output. ConsoleWriter sends every call to the static
 * Output, which by default prints the text with or without a line break according to the line
 * ending.
 */
namespace Oblatix.CyveTor.Shared.ConsoleWriting
{
	public enum ConsoleWriterEntryType
	{
		Debug,
		Info,
		Error
	}

	public enum ConsoleLineEnding
	{
		End,
		Continue
	}

	public interface IConsoleWriterOutput
	{
		void Write(ConsoleWriterEntryType entryType, [NotNull] string entry, [NotNull] ConsoleLineEnding lineEnding);
	}

	public class PlainConsoleWriterOutput : IConsoleWriterOutput
	{
		public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
		{
			if (lineEnding == ConsoleLineEnding.End)
			{
				Console.WriteLine(entry);
			}
			else
			{
				Console.Write(entry);
			}
		}
	}

	public static class ConsoleWriter
	{
		/// <summary>
		/// Assigning another IConsoleWriterOutput redirects every later ConsoleWriter call, for
		/// example to the JSON output.
		/// </summary>
		[NotNull]
		public static IConsoleWriterOutput Output { get; set; } = new PlainConsoleWriterOutput();

		public static void Info([NotNull] string entry)
		{
			Output.Write(ConsoleWriterEntryType.Info, entry, ConsoleLineEnding.End);
		}
	}
}
