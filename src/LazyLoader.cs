/// <summary>
/// Registered as a server-wide singleton; the sources call none of its members.
/// </summary>
internal class LazyLoader
{
}
