/*
 * Shape written to MQConfig.json; it matches the read DTO, so a saved file reads back.
 */
using System.Text.Json.Serialization;
using MQCommonLibrary.Options;

namespace MQCommonLibrary.Services.MqConfig.DTO;

public sealed class PutMessageQueueConfigDto
{
    [JsonPropertyName("MQConnectionOptions")]
    public MQConnectionOptions MQConnectionOptions { get; set; } = new();
}
