namespace Oblatix.CyveTor.Shared.Mediator
{
	/// <summary>
	/// A request whose handler answers a TResponse.
	/// </summary>
	public interface IRequest<TResponse>
	{
	}

	public interface IRequestHandler<in TRequest, TResponse> where TRequest : IRequest<TResponse>
	{
		Task<TResponse> Handle([NotNull] TRequest request, CancellationToken cancellationToken);
	}

	/// <summary>
	/// The response of a request that answers nothing.
	/// </summary>
	public readonly record struct Unit
	{
		public static Unit Value => default;
	}
}
