/*
 * Reports a Windows service when running on Windows without an interactive user session, else a
 * console.
 */
namespace Oblatix.CyveTor.Shared
{
	public enum HostEnvironmentType
	{
		Console,
		WindowsService
	}

	public static class HostEnvironment
	{
		public static HostEnvironmentType Type => OperatingSystem.IsWindows() && !Environment.UserInteractive ? HostEnvironmentType.WindowsService : HostEnvironmentType.Console;
	}
}
