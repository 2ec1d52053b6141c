/// <summary>
/// Registered as a server-wide singleton; nothing calls its members.
/// </summary>
internal class LazyLoader
{
}
