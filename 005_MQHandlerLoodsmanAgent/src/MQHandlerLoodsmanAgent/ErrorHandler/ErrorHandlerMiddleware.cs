/*
 * Wraps the rest of the pipeline. Any exception thrown downstream goes to ErrorHandler, which
 * fills the per-request ErrorResponseModel, and that model is then written as JSON with its status
 * code and content type.
 */
using MQHandlerLoodsmanAgent.Models;

namespace MQHandlerLoodsmanAgent.ErrorHandler;

public class ErrorHandlerMiddleware
{
    private readonly RequestDelegate _next;

    public ErrorHandlerMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// The extra Invoke parameters are resolved from the request scope, so this is the same model
    /// and handler instance that services in the request receive.
    /// </summary>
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

        if (handledException != null)
        {
            context.Response.ContentType = errorResponseModel.ContentType;
            context.Response.StatusCode = errorResponseModel.StatusCode;
            await context.Response.WriteAsJsonAsync(errorResponseModel);
        }
    }
}
