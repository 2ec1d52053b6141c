namespace Oblatix.CyveTor.Server.Authentication.CyveTor
{
	/// <summary>
	/// Built-in accounts ("CyveTor" authentication).
	/// </summary>
	public class CyveTorAuthenticationModule
	{
	}
}
