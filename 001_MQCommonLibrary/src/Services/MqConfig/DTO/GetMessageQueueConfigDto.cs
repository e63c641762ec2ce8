/*
 * Shape of MQConfig.json as read, with the connection options under an MQConnectionOptions key.
 */
using System.Text.Json.Serialization;
using MQCommonLibrary.Options;

namespace MQCommonLibrary.Services.MqConfig.DTO;

public sealed class GetMessageQueueConfigDto
{
    [JsonPropertyName("MQConnectionOptions")]
    public MQConnectionOptions MQConnectionOptions { get; set; } = new();
}
