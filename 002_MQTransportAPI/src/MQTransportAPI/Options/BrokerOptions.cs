/*
 * Broker settings bound from configuration: a publish timeout, and a list of sources that each map
 * a required XML tag to a topic.
 */
namespace MQTransportAPI.Options;

public record BrokerOptions
{
    public bool UseTimeout { get; set; } = true;

    public int TimeoutMs { get; set; } = 40000;

    public UniversalSource[] UniversalSources { get; set; } = [];

    public record UniversalSource
    {
        public string TopicName { get; set; } = null!;

        public string RequiredXmlTag { get; set; } = null!;

        public bool IsMultiple { get; set; } = false;
    }
}
