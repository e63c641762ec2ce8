/*
 * Contract for fetching a user's queued messages that are newer than an optional UTC time.
 */
namespace MQHandlerLoodsmanAgent.Services;

public interface IMessageReaderService
{
    List<string> ReadUserMessages(string userGuid, DateTime? afterTimeUtc);
}
