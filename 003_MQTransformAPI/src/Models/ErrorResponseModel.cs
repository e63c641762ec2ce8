/*
 * Holds error entries for a JSON response body, while StatusCode (default 400) and ContentType are
 * kept out of serialization.
 */
using System.Text.Json.Serialization;

namespace MQTransformAPI.Models;

public record ErrorResponseModel
{
    public List<Dictionary<string, string>> Errors { get; set; } = new List<Dictionary<string, string>>();

    [JsonIgnore]
    public int StatusCode { get; set; } = StatusCodes.Status400BadRequest;

    [JsonIgnore]
    public string ContentType { get; set; } = "application/json";
}
