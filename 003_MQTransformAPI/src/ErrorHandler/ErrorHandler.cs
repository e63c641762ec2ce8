/*
 * Turns an exception into an HTTP status code and an error entry on an ErrorResponseModel, then
 * logs it. HandleError picks the status from the exception's type, adds a type/message/stackTrace
 * dictionary built by CreateErrorMessage to the model's Errors list, and leaves writing the
 * response to the caller.
 */
using MQTransformAPI.Models;
using System.Xml;
using System.Xml.Xsl;
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace MQTransformAPI.ErrorHandler;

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
        // Cases are matched from the top down, so derived types listed first win.
        // FileNotFoundException and DirectoryNotFoundException give 404, and PathTooLongException
        // gives 400, before the IOException case can give 500. ObjectDisposedException gives 500
        // before InvalidOperationException can give 400.
        switch (exception)
        {
            case KeyNotFoundException:
            case FileNotFoundException:
            case DirectoryNotFoundException:
                _errorResponseModel.StatusCode = StatusCodes.Status404NotFound;
                break;
            case XsltException:
            case WebException:
            case UriFormatException:
            case XmlException:
            case ArgumentNullException:
            case ArgumentOutOfRangeException:
            case ArgumentException:
            case PathTooLongException:
                _errorResponseModel.StatusCode = StatusCodes.Status400BadRequest;
                break; // 400 специфично для ошибки трансформации выбранного ресурса
            case AggregateException:
            case NotSupportedException:
            case IOException:
            case System.Security.SecurityException:
            case UnauthorizedAccessException:
            case ObjectDisposedException:
                _errorResponseModel.StatusCode = StatusCodes.Status500InternalServerError;
                break;
            case InvalidOperationException:
                _errorResponseModel.StatusCode = StatusCodes.Status400BadRequest;
                break;
            default:
                // непредвиденные исключения
                _errorResponseModel.StatusCode = StatusCodes.Status500InternalServerError;
                break;
        }

        // Errors is added to, not replaced, so each handled exception puts one more entry in the
        // list.
        _errorResponseModel.Errors.Add(CreateErrorMessage(exception));

        _logger.LogError($"{exception}");
    }

    /// <summary>
    /// HandleError passes no exMessage, so the message is the exception's own Message; any null
    /// part becomes an empty string.
    /// </summary>
    private Dictionary<string, string> CreateErrorMessage(Exception exception, string exMessage = null) =>
        new Dictionary<string, string>
        {
            { "type", exception?.GetType().ToString() ?? "" },
            { "message", exMessage ?? exception?.Message ?? "" },
            { "stackTrace", exception?.StackTrace ?? "" }
        };
}
