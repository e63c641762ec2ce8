/*
 * Contract for posting message text and receiving transformed text back.
 */
using MQCommonLibrary.Options;

namespace MQCommonLibrary.HttpClients;

public interface ITransformApiHttpClient
{
    public Task<string> TransformResultAsync(string message);
}
