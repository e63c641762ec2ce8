namespace MQTransportAPI.Services;

public interface IProducerService
{
    void SendMessagerAsync(string topicName, string message);
}
