/*
 * Publishes a string as a persistent UTF-8 message to the RabbitMQ queue named by the topic. Each
 * call opens its own connection and channel, and both are closed when the method returns.
 */
using MQCommonLibrary.Services;
using RabbitMQ.Client;
using System.Text;
using System.Text.Json;

namespace MQTransportAPI.Services;

public class ProducerService : IProducerService
{
    private readonly RabbitMQConnectionService _connectionInitializer;

    public ProducerService(RabbitMQConnectionService connectionInitializer)
    {
        _connectionInitializer = connectionInitializer;
    }

    public void SendMessage(string topicName, string message)
    {
        var connectionFactory = _connectionInitializer.InitializeConnectionFactory();
        using var connection = connectionFactory.CreateConnection();
        using var producerChannel = connection.CreateModel();

        // The queue is durable, non-exclusive and not auto-deleted; declaring an existing queue
        // with the same settings has no effect.
        producerChannel.QueueDeclare(topicName, true, false, false, null);

        // AMQP timestamps carry whole seconds since the Unix epoch.
        long unixDateTime = DateTimeOffset.Now.ToUniversalTime().ToUnixTimeSeconds();
        AmqpTimestamp timestamp = new AmqpTimestamp(unixDateTime);

        byte[] body = Encoding.UTF8.GetBytes(message);

        var properties = producerChannel.CreateBasicProperties();
        properties.Persistent = true;
        properties.Timestamp = timestamp;

        // An empty exchange name selects the default exchange, which routes by queue name, so the
        // body reaches the queue declared above.
        producerChannel.BasicPublish(string.Empty, topicName, properties, body);
    }
}
