namespace Oblatix.CyveTor.Server
{
	/// <summary>
	/// The command line: the flags that the start reads itself, and the rest for the settings.
	/// </summary>
	public class ServerStartupArguments
	{
		public const string JsonConsoleOption = "--json-console";

		public ServerStartupArguments([NotNull] string[] args)
		{
			JsonConsole = args.Contains(JsonConsoleOption);
			SettingsArgs = args.Where(a => a != JsonConsoleOption).ToArray();
		}

		public bool JsonConsole { get; }

		[NotNull]
		public string[] SettingsArgs { get; }
	}
}
