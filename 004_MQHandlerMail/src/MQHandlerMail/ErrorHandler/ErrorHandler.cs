/*
 * Logs exceptions through the injected logger, at information level for cancellation and error
 * level for all other exceptions.
 */
namespace MQHandlerMail.ErrorHandler;

using System;
using Microsoft.Extensions.Logging;

public class ErrorHandler
{
	private readonly ILogger<ErrorHandler> _logger;

	public ErrorHandler(ILogger<ErrorHandler> logger)
	{
		_logger = logger;
	}

	public void HandleError(Exception exception)
	{
		// Subclasses such as TaskCanceledException also match, so they are logged as information
		// too.
		if (exception is OperationCanceledException)
		{
			_logger.LogInformation($"{exception}");
		}
		else
		{
			_logger.LogError($"{exception}");
		}
	}
}
