/*
 * Contract for publishing a text message to a queue named by the topic.
 */
namespace MQTransportAPI.Services;

public interface IProducerService
{
    void SendMessage(string topicName, string message);
}
