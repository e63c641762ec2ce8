/*
 * Wraps the rest of the request pipeline and logs any exception thrown further down. It then
 * answers with a JSON body holding the exception message and a status code chosen by the
 * exception's type.
 */
using RabbitMQ.Client.Exceptions;
using System.Text.Json;
using System.Xml;

namespace MQTransportAPI.Middlewares;

public class ErrorHandlerMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ErrorHandlerMiddleware> _logger;

    public ErrorHandlerMiddleware(RequestDelegate next, ILogger<ErrorHandlerMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task Invoke(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (Exception ex)
        {
            _logger.LogError($"{ex}");

            var response = context.Response;
            response.ContentType = "application/json";
            // The first matching arm wins: malformed XML is a client error (400), broker failures
            // give 503, unsupported AMQP methods give 501, and anything else gives 500.
            response.StatusCode = ex switch
            {
                XmlException => StatusCodes.Status400BadRequest,
                BrokerUnreachableException or RabbitMQClientException => StatusCodes.Status503ServiceUnavailable,
                UnsupportedMethodException or UnsupportedMethodFieldException => StatusCodes.Status501NotImplemented,
                _ => StatusCodes.Status500InternalServerError,
            };

            var result = JsonSerializer.Serialize(new { message = ex?.Message });
            
            await response.WriteAsync(result);
        }
    }
}
