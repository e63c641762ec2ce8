/*
 * Holds the topic name whose messages are handled, with a fixed default value.
 */
namespace MQHandlerMail.Options
{
    public record MessageHandlerOptions
    {
        public string TopicForHandle { get; set; } = "mail-loodsman";
    }
}
