/*
 * Contract for loading the MQ_STORE and mail server option sets remotely.
 */
using MQCommonLibrary.Options;

namespace MQCommonLibrary.HttpClients;

public interface ICodServiceHttpClient
{
    public Task<MQStoreOptions> GetMQStoreOptionsAsync();

    public Task<CodMailOptions> GetCodMailOptionsAsync();
}
