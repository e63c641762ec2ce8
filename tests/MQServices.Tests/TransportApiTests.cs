/*
 * Checks the transport API over HTTP. It covers the healthcheck, the fan-out of formal messages to
 * one RabbitMQ queue per recipientguid, the file watcher queue, and the mq-config endpoint, which
 * a ClientId header guards. ErrorHandlerMiddleware is also run directly with a throwing next
 * delegate to check its status codes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Xml;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using MQTransportAPI.Middlewares;
using RabbitMQ.Client.Exceptions;
using Xunit;

namespace MQServices.Tests;

[Collection(nameof(Programs))]
public class TransportApiTests(Programs programs)
{
    /// <summary>
    /// Programs.Start passes this value to every program as MQ_CONFIG_CLIENT_ID. Only this value in
    /// the ClientId header gets through mq-config.
    /// </summary>
    public const string ClientId = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

    /// <summary>
    /// Tests write this file in the transport program's output folder and delete it again in
    /// finally.
    /// </summary>
    private static readonly string MQConfigPath = Path.Combine(Programs.OutputFolder("002_MQTransportAPI"), "MQConfig.json");

    [Fact]
    public async Task Healthcheck_NamesOSAndRabbitMQState()
    {
        var health = await programs.Http.GetFromJsonAsync<JsonObject>(Programs.TransportApi + "healthcheck");

        Assert.Equal("Linux", (string?)health!["osPlatformName"]);
        Assert.True((bool)health["rabbitMQ"]!["isHealth"]!);
    }

    [Fact]
    public async Task SendFormalMessage_PublishesToQueueOfTag()
    {
        var guid = Guid.NewGuid().ToString();
        var message = $"<message><recipientguid>{guid}</recipientguid></message>";

        (await programs.SendFormalMessages(message)).EnsureSuccessStatusCode();

        // The queue name is agent-loodsman followed by the GUID. TakeAll also empties the queue.
        Assert.Equal([message], Programs.TakeAll("agent-loodsman" + guid));
    }

    [Fact]
    public async Task SendFormalMessage_SkipsNonXmlAndUntagged_AndGivesOneLowerCasedQueuePerValue()
    {
        string first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();
        // The GUIDs are upper case. Queues are expected under the lower-cased value, while the
        // message itself stays unchanged.
        var message = $"<message><recipientguid>{first.ToUpper()}</recipientguid><recipientguid>{second.ToUpper()}</recipientguid></message>";

        (await programs.SendFormalMessages("not xml", "<message><recipientguid> </recipientguid></message>", message))
            .EnsureSuccessStatusCode();

        // Only the third message reaches the queues, because non-XML and a blank recipientguid are
        // expected to be skipped.
        Assert.Equal([message], Programs.TakeAll("agent-loodsman" + first));
        Assert.Equal([message], Programs.TakeAll("agent-loodsman" + second));
    }

    [Fact]
    public async Task FileWatcherCod_PublishesToItsQueue()
    {
        var name = Guid.NewGuid().ToString();

        var response = await programs.Http.PostAsJsonAsync(Programs.TransportApi + "messages/file-watcher-cod",
            new { Subject = "filewatcher", FullPath = "/files/" + name, Name = name, Message = "created" });

        response.EnsureSuccessStatusCode();
        // Contains is used because this queue is shared with other senders. The JSON body is
        // expected to carry the posted Name.
        Assert.Contains(Programs.TakeAll("cod-service-file-watcher"), m => m.Contains($"\"Name\":\"{name}\""));
    }

    [Fact]
    public async Task MqConfig_PutWritesWhatGetReads()
    {
        try
        {
            var put = await Send(HttpMethod.Put, ClientId, JsonContent.Create(new JsonObject
            {
                ["MQConnectionOptions"] = new JsonObject { ["userName"] = "guest", ["port"] = 5672 },
            }));
            var get = await Send(HttpMethod.Get, ClientId);

            Assert.Equal(HttpStatusCode.OK, put.StatusCode);
            // A successful PUT is expected to answer with an empty body.
            Assert.Empty(await put.Content.ReadAsStringAsync());
            var options = (await get.Content.ReadFromJsonAsync<JsonObject>())!["MQConnectionOptions"]!;
            Assert.Equal("guest", (string?)options["userName"]);
        }
        finally
        {
            File.Delete(MQConfigPath);
        }
    }

    [Fact]
    public async Task MqConfig_AnswersWrongClientMissingFileAndNonJson()
    {
        // A wrong ClientId is refused for both PUT and GET, and so is a well-formed GUID that
        // differs from ClientId.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Put, "wrong", JsonContent.Create(new JsonObject()))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, "00000000-0000-0000-0000-000000000000")).StatusCode);
        // No MQConfig.json exists yet, so a GET with the right client gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, ClientId)).StatusCode);
        try
        {
            await File.WriteAllTextAsync(MQConfigPath, "not json");

            // A file that is not JSON is expected to be answered with 409.
            Assert.Equal(HttpStatusCode.Conflict, (await Send(HttpMethod.Get, ClientId)).StatusCode);
        }
        finally
        {
            File.Delete(MQConfigPath);
        }
    }

    /// <summary>
    /// Each exception is paired with the status the middleware is expected to set.
    /// InvalidOperationException is expected to get 500.
    /// </summary>
    public static TheoryData<Exception, int> Errors => new()
    {
        { new XmlException(), StatusCodes.Status400BadRequest },
        { new BrokerUnreachableException(new Exception()), StatusCodes.Status503ServiceUnavailable },
        { new UnsupportedMethodException("method"), StatusCodes.Status501NotImplemented },
        { new InvalidOperationException(), StatusCodes.Status500InternalServerError },
    };

    [Theory]
    [MemberData(nameof(Errors))]
    public async Task ErrorHandlerMiddleware_MapsExceptionToStatus(Exception exception, int status)
    {
        var context = new DefaultHttpContext();
        // The next delegate always throws, so the status can only come from the middleware's
        // catch.
        var middleware = new ErrorHandlerMiddleware(_ => throw exception, NullLogger<ErrorHandlerMiddleware>.Instance);

        // Invoke is expected to catch the exception, not rethrow it.
        await middleware.Invoke(context);

        Assert.Equal(status, context.Response.StatusCode);
    }

    /// <summary>
    /// Every mq-config request goes to the same URL and differs only by method, ClientId header and
    /// body.
    /// </summary>
    private Task<HttpResponseMessage> Send(HttpMethod method, string clientId, HttpContent? content = null) =>
        programs.Http.SendAsync(new HttpRequestMessage(method, Programs.TransportApi + "messages/mq-config")
        {
            Headers = { { "ClientId", clientId } },
            Content = content,
        });
}
