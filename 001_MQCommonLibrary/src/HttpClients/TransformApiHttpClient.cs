/*
 * Posts a message as UTF-8 text to a local transform service and returns the response body. Any
 * non-success status throws.
 */
using MQCommonLibrary.Options;

namespace MQCommonLibrary.HttpClients;

public class TransformApiHttpClient : ITransformApiHttpClient
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;

    public TransformApiHttpClient(
        MQStoreOptions mqStoreOptions,
        HttpClient httpClient)
    {
        _httpClient = httpClient;
        _baseUrl = mqStoreOptions.MQ_SERVICES_SCHEME + "://localhost:" + mqStoreOptions.MQ_TRANSFORM_API_PORT;
    }

    public async Task<string> TransformResultAsync(string message)
    {
        using var data = new StringContent(message, System.Text.Encoding.UTF8);

        var httpResponseMessage = await _httpClient.PostAsync(_baseUrl + "/transform/result", data);

        if (httpResponseMessage.IsSuccessStatusCode)
        {
            return await httpResponseMessage.Content.ReadAsStringAsync();
        }

        throw new InvalidOperationException("Transformation is failed");
    }
}
