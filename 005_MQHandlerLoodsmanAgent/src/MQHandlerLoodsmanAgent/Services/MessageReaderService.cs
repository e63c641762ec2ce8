/*
 * Drains up to a configured number of messages from a per-user RabbitMQ queue. It keeps only
 * messages newer than a given time and rewrites each XML body so that it names just that user.
 * ReadUserMessages opens a new connection on every call, pulls messages one at a time with
 * BasicGet, filters them through IsOldMessage, and passes each body to CleanupUserMessage. A
 * failure inside the loop is recorded through the scoped ErrorHandler, and the messages gathered
 * before it are still returned.
 */
using MQCommonLibrary.Services;
using MQHandlerLoodsmanAgent.ErrorHandler;
using MQHandlerLoodsmanAgent.Options;
using RabbitMQ.Client;
using System.Text;
using System.Xml.Linq;

namespace MQHandlerLoodsmanAgent.Services;

public class MessageReaderService : IMessageReaderService
{
    private readonly ILogger<MessageReaderService> _logger;
    private readonly MessageReaderOptions _messageReaderOptions;
    private readonly ErrorHandler.ErrorHandler _errorHandler;
    private readonly RabbitMQConnectionService _connectionInitializer;


    public MessageReaderService(ILogger<MessageReaderService> logger, MessageReaderOptions messageReaderOptions, ErrorHandler.ErrorHandler errorHandler, RabbitMQConnectionService connectionInitializer)
    {
        _logger = logger;
        _messageReaderOptions = messageReaderOptions;
        _errorHandler = errorHandler;
        _connectionInitializer = connectionInitializer;
    }

    public List<string> ReadUserMessages(string userGuid, DateTime? afterTimeUtc)
    {
        var messages = new List<string>(_messageReaderOptions.MaxReadMessages);
        // The queue name is the lowercased prefix joined directly to the lowercased GUID with no
        // separator, e.g. "agent-loodsman" + "AB12" gives "agent-loodsmanab12".
        var topicForReadFromRecipientGuid = _messageReaderOptions.TopicForRead.ToLower() + userGuid.ToLower();
        var factory = _connectionInitializer.InitializeConnectionFactory();
        using (var connection = factory.CreateConnection())
        using (var channel = connection.CreateModel())
        {
            // The queue is declared before reading, so a user who has no queue yet gets an empty
            // durable queue instead of a channel error on BasicGet.
            channel.QueueDeclare(queue: topicForReadFromRecipientGuid,
                                 durable: true,
                                 exclusive: false,
                                 autoDelete: false,
                                 arguments: null);
            try
            {
                // With autoAck true, every fetched message is removed from the queue, including
                // those skipped as empty, old, unparseable or addressed to other users.
                for (int i = 0; i < _messageReaderOptions.MaxReadMessages; i++)
                {
                    var messageResult = channel.BasicGet(queue: topicForReadFromRecipientGuid, autoAck: true);
                    if (messageResult == null)
                        break;

                    if (messageResult.Body.IsEmpty || IsOldMessage(messageResult, afterTimeUtc))
                        continue;

                    var body = Encoding.UTF8.GetString(messageResult.Body.ToArray());
                    var formattedMessage = CleanupUserMessage(body, userGuid);
                    if (formattedMessage != null)
                        messages.Add(formattedMessage);
                }

                _logger.LogInformation($"{messages.Count} messages were given to user - {userGuid}");
            }
            catch (Exception ex)
            {
                _errorHandler.HandleError(ex);
            }

            return messages;
        }
    }

    /// <summary>
    /// Timestamps have whole-second precision. When afterTimeUtc is null, the lifted comparison is
    /// false, so no message counts as old.
    /// </summary>
    private static bool IsOldMessage(BasicGetResult messageResult, DateTime? afterTimeUtc)
    {
        var unixTimeSeconds = messageResult.BasicProperties.Timestamp.UnixTime;
        var messageDateTimeUtc = DateTimeOffset.FromUnixTimeSeconds(unixTimeSeconds).UtcDateTime;

        return messageDateTimeUtc <= afterTimeUtc;
    }

    /// <summary>
    /// Удаляет все ненужные для userGuid retCode
    /// </summary>
    private string CleanupUserMessage(string message, string userGuid)
    {
        try
        {
            // Recipient values are matched case-insensitively against userGuid. For example, a
            // body listing GUIDs A and B read for "b" keeps only B and loses every mail recipient
            // element. Unparseable XML is logged and returns null, so that message is dropped.
            var doc = XElement.Parse(message);
            var recipientIds = doc.Descendants(_messageReaderOptions.RecipientsIdsXmlTag);
            var needRecipient = recipientIds.FirstOrDefault(rcpt => string.Equals(rcpt.Value, userGuid, StringComparison.OrdinalIgnoreCase));
            if (needRecipient == null)
                return null;

            recipientIds.Where(rcpt => rcpt != needRecipient).Remove();
            doc.Descendants(_messageReaderOptions.RecipientsMailsXmlTag).Remove(); // Т.к. мы не проходим авторизацию по браузерному протоколу, мы вырезаем эту часть xml
            // The result is serialized as single-line XML without indentation.
            return doc.ToString(SaveOptions.DisableFormatting);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error occurred during message cleanup");
            return null;
        }
    }
}
