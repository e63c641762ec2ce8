/*
 * Checks pieces of the shared library. It confirms that each of the four programs loaded MQ_STORE
 * settings from the configuration service and wrote this to a log file during the current run. It
 * also checks that the configuration client reads a Windows-1251 ini and decrypts the SMTP
 * password, and that the RabbitMQ factory falls back to the store's host and port.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using MQCommonLibrary.HttpClients;
using MQCommonLibrary.Options;
using MQCommonLibrary.Services;
using Xunit;

namespace MQServices.Tests;

[Collection(nameof(Programs))]
public class CommonLibraryTests(Programs programs)
{
    [Theory]
    [InlineData("mq-transport-api", "MQTransportAPI")]
    [InlineData("mq-transform-api", "MQTransformAPI")]
    [InlineData("mq-handler-mail", "MQHandlerMail")]
    [InlineData("mq-handler-loodsman-agent", "MQHandlerLoodsmanAgent")]
    public void EveryStart_LoadsSettingsFromConfigurationService_AndLogsToFile(string directory, string name)
    {
        // 100 tries at 100 ms give each program about ten seconds to write the line.
        Programs.Eventually(() =>
        {
            var log = new DirectoryInfo("/var/log/welletec/loodsman/notify-service/" + directory)
                .GetFiles(name + "*.log").MaxBy(f => f.LastWriteTimeUtc);
            // Comparing the write time with Started rejects a log left over from an earlier run.
            return log?.LastWriteTimeUtc >= programs.Started && Read(log).Contains("Загрузка настроек MQ_STORE из КОД успешно завершена.");
        }, 100, "No log of this start in " + directory);
    }

    [Fact]
    public async Task CodServiceHttpClient_ReadsIniAsWindows1251_AndDecryptsSMTPPass()
    {
        // Code page 1251 is not available on .NET without this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var ini = Encoding.GetEncoding(1251).GetBytes("[ServerOptions]\nSMTPHost=почта.рф\nSMTPPort=25\nSMTPPass=upWFm56JRA==\nSMTPAuth=1\n");
        // IniHandler answers every request with these bytes, so no configuration service is
        // contacted.
        var client = new CodServiceHttpClient(new HttpClient(new IniHandler(ini)), NullLogger<CodServiceHttpClient>.Instance, new EnvironmentVariablesOptions());

        var options = await client.GetCodMailOptionsAsync();

        Assert.Equal("почта.рф", options.SMTPHost);
        Assert.Equal("Пароль1", options.SMTPPass);
        Assert.Equal(SMTPAuth.UseAuthenticationLogin, options.SMTPAuth);
    }

    [Fact]
    public void RabbitMQConnectionService_TakesMQStoreHostAndPort_WhereConnectionOptionsLeaveThemEmpty()
    {
        var store = new MQStoreOptions { MQ_STORE_HOST = "store-host", MQ_STORE_PORT = "5999" };

        // An empty HostName and a zero Port are expected to be replaced from the store, with the
        // string "5999" parsed to 5999, while UserName stays as given.
        var factory = new RabbitMQConnectionService(new MQConnectionOptions { UserName = "user", HostName = "", Port = 0 }, store)
            .InitializeConnectionFactory();

        Assert.Equal(("store-host", 5999, "user"), (factory.HostName, factory.Port, factory.UserName));
    }

    private static string Read(FileInfo file)
    {
        // FileShare.ReadWrite lets the test read the log while the running program still holds it
        // open for writing.
        using var reader = new StreamReader(file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    private class IniHandler(byte[] ini) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(ini) });
    }
}
