using MQTransformAPI.Models;

namespace MQTransformAPI.ErrorHandler;

/// <summary>
/// Wraps the rest of the pipeline so that any exception it throws goes to ErrorHandler. The reply
/// is then a JSON body of ErrorResponseModel, sent with that model's content type and status code.
/// </summary>
public class ErrorHandlerMiddleware
{
    private readonly RequestDelegate _next;

    public ErrorHandlerMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context, ErrorResponseModel errorResponseModel, ErrorHandler errorHandler)
    {
        Exception? handledException = null;

        try
        {
            await _next(context);
        }
        catch (Exception ex)
        {
            errorHandler.HandleError(ex);
            handledException = ex;
        }

        // The response is rewritten only when an exception was caught; a successful request passes
        // through unchanged.
        if (handledException is not null)
        {
            context.Response.ContentType = errorResponseModel.ContentType;
            context.Response.StatusCode = errorResponseModel.StatusCode;
            await context.Response.WriteAsJsonAsync(errorResponseModel);
        }
    }
}
