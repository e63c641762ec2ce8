/*
 * Consumes UTF-8 text messages from a durable RabbitMQ queue and passes each one to the mail
 * client for sending. StartService launches a background loop that opens a connection, a channel
 * and a consumer. After a failed attempt it waits five seconds and tries again, until one attempt
 * succeeds or cancellation is requested. Once the consumer is registered the loop ends, and
 * delivery continues through the consumer's event. StopService cancels and awaits that loop, then
 * closes the channel and connection. Messages are acknowledged on delivery, so a message whose
 * send fails is not redelivered.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MQCommonLibrary.Services;
using MQHandlerMail.Options;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace MQHandlerMail.Services;

public class MessageHandlerService : IMessageHandlerService, IDisposable
{
    private readonly MessageHandlerOptions _messageHandlerOptions;
    private readonly ILogger<MessageHandlerService> _logger;
    private readonly ErrorHandler.ErrorHandler _errorHandler;
    private readonly IMailClientService _mailClient;

    private readonly ConnectionFactory _connectionFactory;
    /// <summary>
    /// Set by the start loop on a pool thread, cleared there after a failed attempt, and read by
    /// StopService on the caller's thread.
    /// </summary>
    private IConnection? _connection;
    private IModel? _channel;

    /// <summary>
    /// A non-null task marks the service as started. StopService resets both to null, so
    /// StartService can run again afterwards.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _tsk;

    public MessageHandlerService(MessageHandlerOptions messageHandlerOptions, ILogger<MessageHandlerService> logger, ErrorHandler.ErrorHandler errorHandler, IMailClientService mailClient, RabbitMQConnectionService connectionInitializer)
    {
        _messageHandlerOptions = messageHandlerOptions;
        _logger = logger;
        _errorHandler = errorHandler;
        _mailClient = mailClient;

        // Built once and reused for every reconnect attempt made by the start loop.
        _connectionFactory = connectionInitializer.InitializeConnectionFactory();
    }

    public void StartService()
    {
        // A second call while the service is running returns without starting another loop.
        if (_tsk != null)
        {
            return;
        }

        _cts = new();
        // The continuation awaits the loop task and swallows any exception it ended with, such as
        // the cancellation thrown by Task.Delay during a retry wait. It runs only after the loop
        // has finished, so _tsk completing means the loop is over.
        _tsk = Task.Run(async () => await Starting(_cts.Token))
            .ContinueWith(async tsk =>
            {
                try
                {
                    await tsk;
                }
                catch { }
            });
    }

    /// <summary>
    /// Requires a prior StartService, because the null-forgiving dereferences of _cts and _tsk
    /// assume the start has happened.
    /// </summary>
    public void StopService()
    {
        _cts!.Cancel();
        // Waiting before closing means the loop can no longer be creating a connection that would
        // be left open once the fields below are cleared.
        _tsk!.Wait();

        _cts!.Dispose();
        _tsk!.Dispose();
        _cts = null;
        _tsk = null;

        // The channel is closed before its connection, since closing the connection first would
        // tear down the channel beneath it.
        _channel?.Close();
        _connection?.Close();
        _channel?.Dispose();
        _connection?.Dispose();
        _channel = null;
        _connection = null;

        _logger.LogInformation("Message Handler Service stopped.");
    }

    public void Dispose()
    {
        StopService();
    }


    /// <summary>
    /// Returns as soon as a consumer is registered, leaving the connection open for deliveries. It
    /// also returns when cancellation is seen at the top of the loop, and it throws if cancellation
    /// arrives during a retry delay.
    /// </summary>
    private async Task Starting(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Message Handler Service running...");

        bool restart = true;
        // Each failed attempt closes its connection before the next attempt creates a fresh one.
        while (restart && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Each pass creates a fresh connection. The event handlers attached here only log.
                _connection = _connectionFactory.CreateConnection();
                _connection.CallbackException += (object? sender, CallbackExceptionEventArgs e) => _logger.LogWarning($"RabbitMQ:IConnection - {e.Exception}");
                _connection.ConnectionBlocked += (object? sender, ConnectionBlockedEventArgs e) => _logger.LogInformation($"RabbitMQ:IConnection - Connection blocked. " + e.Reason);
                _connection.ConnectionUnblocked += (object? sender, EventArgs e) => _logger.LogInformation($"RabbitMQ:IConnection - Connection unblocked");

                _channel = _connection.CreateModel();
                _channel.CallbackException += (object? sender, CallbackExceptionEventArgs e) => _logger.LogWarning($"RabbitMQ:IModel - {e.Exception}");
                // Declaring the queue is idempotent when it already exists with the same settings.
                // If the settings differ, the broker raises a channel error, which reaches the
                // catch below and leads to a retry.
                _channel.QueueDeclare(queue: _messageHandlerOptions.TopicForHandle,
                    durable: true,
                    exclusive: false,
                    autoDelete: false,
                    arguments: null);

                EventingBasicConsumer eventingBasicConsumer = new EventingBasicConsumer(_channel);
                eventingBasicConsumer.Received += async (object? sender, BasicDeliverEventArgs e) =>
                {
                    // The body is copied out of the delivery buffer before decoding, then passed
                    // on unchanged as text. The mail client parses it.
                    byte[] body = e.Body.ToArray();
                    string message = Encoding.UTF8.GetString(body);

                    await _mailClient.SendMessageAsync(message);
                };
                eventingBasicConsumer.ConsumerCancelled += (object? sender, ConsumerEventArgs e) => _logger.LogInformation("RabbitMQ:Consumer - Consumer cancelled");
                eventingBasicConsumer.Registered += (object? sender, ConsumerEventArgs e) => _logger.LogInformation("RabbitMQ:Consumer - Consumer registered");

                // With autoAck true, the broker drops each message as soon as it is delivered,
                // whatever the send later does.
                _channel.BasicConsume(queue: _messageHandlerOptions.TopicForHandle,
                    autoAck: true,
                    consumer: eventingBasicConsumer);

                _logger.LogInformation("Message Handler Service runned.");
                restart = false;
            }
            catch (Exception ex)
            {
                // Disposing the connection also ends its channel, so only the references need
                // clearing. The next pass builds both anew.
                _errorHandler.HandleError(ex);
                _connection?.Dispose();
                _channel = null;
                _connection = null;

                _logger.LogWarning("Сonnection attempt failed. Next retry after 5 seconds...");
                // If the token is cancelled during the wait, Delay throws and ends the method. The
                // continuation in StartService swallows that exception.
                await Task.Delay(5000, cancellationToken);

                restart = true;
            }
        }
    }
}
