/*
 * Turns exceptions thrown by actions into JSON error responses that carry the exception message.
 * SecurityException, NotFoundException and OperationValidationException each get a status code;
 * any other exception leaves the context untouched.
 */
using System.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Oblatix.CyveTor.Server.Web
{
	/// <summary>
	/// Answers refused operations with 403, unknown items with 404 and invalid ones with 400.
	/// </summary>
	public class ApiExceptionFilter : IExceptionFilter
	{
		public void OnException(ExceptionContext context)
		{
			int? statusCode = context.Exception switch
			{
				SecurityException => StatusCodes.Status403Forbidden,
				NotFoundException => StatusCodes.Status404NotFound,
				OperationValidationException => StatusCodes.Status400BadRequest,
				_ => null,
			};
			if (statusCode != null)
			{
				context.Result = new ObjectResult(new { error = context.Exception.Message }) { StatusCode = statusCode };
			}
		}
	}
}
