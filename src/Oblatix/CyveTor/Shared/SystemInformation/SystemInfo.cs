namespace Oblatix.CyveTor.Shared.SystemInformation
{
	public class SystemInfo
	{
		[NotNull]
		public static SystemInfo Current { get; } = new SystemInfo();

		[NotNull]
		public string ApplicationVersionString => MainAssembly.Current.GetName().Version?.ToString(3) ?? "0.0.0";
	}
}
