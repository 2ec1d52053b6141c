namespace Oblatix.CyveTor.Shared.Ui
{
	/// <summary>
	/// Who may send a UI request: User any signed-in user, Data a signed-in user on that user's own
	/// data, Admin an administrator.
	/// </summary>
	public enum UiRequestAccess
	{
		User,
		Data,
		Admin
	}

	/// <summary>
	/// Marks a request that the UI-request endpoint takes by its type name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class UiRequestAttribute(UiRequestAccess access) : Attribute
	{
		public UiRequestAccess Access { get; } = access;
	}
}
