/*
 * Writes console entries as one JSON object per line, dropping Debug entries. Pieces sent with
 * Continue collect in a buffer until an End call prints them together, and a lock keeps calls from
 * different threads from mixing their buffered text.
 */
using System;
using System.Text;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Logging;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.ConsoleWriting
{
	public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
	{
		public void Write(ConsoleWriterEntryType entryType, [NotNull] string entry, [NotNull] ConsoleLineEnding lineEnding)
		{
			lock (_syncRoot)
			{
				var isWritten = true;
				switch (entryType)
				{
					case ConsoleWriterEntryType.Info:
					case ConsoleWriterEntryType.Error:
						isWritten = true;
						break;
					default:
						isWritten = false;
						break;
				}
				// Skipped Debug entries return before touching the buffer, so pending Continue
				// text is kept.
				if (!isWritten)
				{
					return;
				}
				// Example: Write(Info, "a", Continue) then Write(Info, "b", End) prints
				// {"entryType":"Info","entry":"ab"}; the type of the End call labels the whole
				// line.
				_continueOutputBuffer.Append(entry);
				switch (lineEnding)
				{
					case ConsoleLineEnding.End:
						Console.WriteLine(JsonConvert.SerializeObject(new { entryType = entryType.ToString(), entry = _continueOutputBuffer.ToString() }));
						_continueOutputBuffer.Clear();
						break;
					case ConsoleLineEnding.Continue:
						break;
					default:
						throw new ArgumentOutOfRangeException("lineEnding", lineEnding, null);
				}
			}
		}

		readonly object _syncRoot = new object();
		readonly StringBuilder _continueOutputBuffer = new StringBuilder();
	}
}
