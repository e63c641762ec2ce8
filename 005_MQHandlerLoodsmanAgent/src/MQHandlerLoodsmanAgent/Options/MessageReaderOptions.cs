/*
 * Message-reading settings with defaults: the queue name prefix, an error topic, a per-call read
 * cap, and the XML tag names used for recipient filtering.
 */
namespace MQHandlerLoodsmanAgent.Options;

public record MessageReaderOptions
{
    public string TopicForRead { get; set; } = "agent-loodsman";
    public string TopicForErrors { get; set; } = "errors";
    public int MaxReadMessages { get; set; } = 1000;
    public string RecipientsIdsXmlTag { get; set; } = "recipientguid";
    public string RecipientsMailsXmlTag { get; set; } = "recipient";
}
