/*
 * Maps an exception to an HTTP status code on the scoped ErrorResponseModel, appends a type,
 * message and stack-trace entry to its error list, and logs the exception. The model is changed in
 * place rather than returned, so the middleware that later writes the response reads what was set
 * here. Repeated calls within one request add further entries, and the last status code set is the
 * one that stays.
 */
using MQHandlerLoodsmanAgent.Models;
using Microsoft.AspNetCore.Http;
using System.Xml;
using RabbitMQ.Client.Exceptions;

namespace MQHandlerLoodsmanAgent.ErrorHandler;

public class ErrorHandler
{
    private readonly ErrorResponseModel _errorResponseModel;
    private readonly ILogger<ErrorHandler> _logger;

    public ErrorHandler(ErrorResponseModel errorResponseModel, ILogger<ErrorHandler> logger)
    {
        _errorResponseModel = errorResponseModel;
        _logger = logger;
    }

    public void HandleError(Exception exception)
    {
        // Type patterns also match subclasses, so an ObjectDisposedException, which derives from
        // InvalidOperationException, gives 400. Any type not listed, such as TimeoutException,
        // falls through to 500.
        switch (exception)
        {
            case KeyNotFoundException:
                {
                    _errorResponseModel.StatusCode = StatusCodes.Status404NotFound;
                    break;
                }
            case XmlException:
            case ArgumentNullException:
            case ArgumentOutOfRangeException:
            case ArgumentException:
            case InvalidOperationException:
            case NullReferenceException:
            case BrokerUnreachableException:
                {
                    _errorResponseModel.StatusCode = StatusCodes.Status400BadRequest;
                    break;
                }
            default:
                {
                    _errorResponseModel.StatusCode = StatusCodes.Status500InternalServerError;
                    break;
                }
        }

        // Each entry is added even when earlier errors already exist, so the list grows across
        // calls in the same request.
        _errorResponseModel.Errors.Add(CreateErrorMessage(exception));
        _logger.LogError($"{exception}");
    }

    /// <summary>
    /// When exMessage is given it replaces the exception's own message. The null-conditional
    /// accesses turn a null exception into empty strings instead of throwing.
    /// </summary>
    private Dictionary<string, string> CreateErrorMessage(Exception exception, string? exMessage = null)
    {
        var message = new Dictionary<string, string> {
            { "type", exception?.GetType().ToString() ?? "" },
            { "message", exMessage ?? exception?.Message ?? "" },
            { "stackTrace", exception?.StackTrace ?? "" }
        };

        return message;
    }
}
