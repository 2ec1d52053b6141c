namespace Oblatix.CyveTor.Server
{
	/// <summary>
	/// What was asked for does not exist; the web layer answers 404.
	/// </summary>
	public class NotFoundException(string message) : Exception(message);

	/// <summary>
	/// The operation is not valid for its input; the web layer answers 400.
	/// </summary>
	public class OperationValidationException(string message) : Exception(message);
}
