/*
 * Hosts a web API, runnable as a Windows service, that takes XML messages and file-watcher events
 * over HTTP and publishes them to RabbitMQ queues through IProducerService. It also reads or
 * writes a message-queue config file for authorized clients. Startup binds broker and connection
 * options from local JSON files and fetches store options over HTTP; those store options supply
 * the listening scheme and port. Requests pass through CORS and then ErrorHandlerMiddleware, which
 * turns uncaught endpoint exceptions into JSON error responses.
 */
using CSharpFunctionalExtensions;
using MQCommonLibrary.Extensions;
using MQCommonLibrary.HttpClients;
using MQCommonLibrary.Options;
using MQCommonLibrary.Services;
using MQCommonLibrary.Services.HealthCheck;
using MQCommonLibrary.Services.MqConfig;
using MQCommonLibrary.Services.MqConfig.DTO;
using MQTransportAPI.DTO;
using MQTransportAPI.Middlewares;
using MQTransportAPI.Options;
using MQTransportAPI.Services;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

// Makes code-page encodings available to Encoding.GetEncoding, which .NET does not provide by
// default.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

// Points relative paths at the executable's folder so the JSON files below are found when running
// as a Windows service, whose working directory is not the app folder.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseWindowsService();
// Both files are optional, so a missing file leaves its settings at their defaults instead of
// failing startup.
builder.Configuration
    .AddJsonFile("MQTransportAPI.json", optional: true, reloadOnChange: true)
    .AddJsonFile("MQConfig.json", optional: true, reloadOnChange: true);

builder.Host.AddLoggerService("MQTransportAPI", "mq-transport-api");
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddCors();

builder.Services.AddHttpClient<ICodServiceHttpClient, CodServiceHttpClient>();
builder.Services.AddScoped<IProducerService, ProducerService>();
builder.Services.AddSingleton<RabbitMQConnectionService>();
builder.Services.AddSingleton<IHealthCheckService, HealthCheckService>();
builder.Services.AddSingleton<MQConfigService>();

// These values are bound once and registered as fixed instances, so a later reload of the JSON
// files does not change them; missing sections fall back to new() defaults.
var environmentVariablesOptions = builder.Configuration.Get<EnvironmentVariablesOptions>()!;
var brokerOptions = builder.Configuration.GetSection(nameof(BrokerOptions)).Get<BrokerOptions>() ?? new();
var mqConnectionOptions = builder.Configuration.GetSection(nameof(MQConnectionOptions)).Get<MQConnectionOptions>() ?? new();

builder.Services.AddSingleton(mqConnectionOptions);
builder.Services.AddSingleton(environmentVariablesOptions);
builder.Services.AddSingleton(brokerOptions);

// Built on first resolution and then cached; it blocks on the HTTP call, so a failure there
// surfaces at the lookup just before app.Run.
builder.Services.AddSingleton(sp =>
{
    var httpClientService = sp.GetRequiredService<ICodServiceHttpClient>();
    return httpClientService.GetMQStoreOptionsAsync().Result;
});

var app = builder.Build();

app.UseCors(x =>
{
    x.AllowAnyHeader();
    x.AllowAnyMethod();
    x.AllowAnyOrigin();
});

// Registered after CORS, so exceptions thrown by the endpoints below are caught and returned as
// JSON with a mapped status code.
app.UseMiddleware<ErrorHandlerMiddleware>();

app.MapGet("healthcheck", (IHealthCheckService healthCheckService) => {
    var mqConnectResult = healthCheckService.RabbitMQConnect();
    // IsHealth is always true because answering at all shows the API is up; broker reachability is
    // reported separately under RabbitMQ.
    HealthCheckDto healthCheckDto = new()
    {
        IsHealth = true,
        OSPlatformName = OSPlatformExtensions.GetOSPlatformName(),
        RabbitMQ = new() { IsHealth = mqConnectResult.IsSuccess }
    };
    return Results.Ok(healthCheckDto);
});

app.MapPost("messages/send-formal-message", (
    MQStoreOptions mqStoreOptions,
    IProducerService producerService,
    HttpRequest httpRequest,
    ILogger<Program> logger) =>
{
    // Form throws when the body is not form content, which the middleware answers with 500; a
    // repeated messages field yields several values, each handled on its own.
    var messages = httpRequest.Form["messages"];

    foreach (var message in messages)
    {
        XElement messageXml;
        try
        {
            messageXml = XElement.Parse(message!);
        }
        catch (Exception ex)
        {
            // An unparsable message is skipped so the rest of the batch is still published.
            logger.LogWarning(ex, "The message is skipped because it cannot be converted to xml");
            continue;
        }

        // Each configured source is checked on its own, so one message can be published to several
        // queues.
        foreach (var universalSource in brokerOptions.UniversalSources)
        {
            // Descendants excludes the root element itself, and tags whose text is empty or
            // whitespace do not count.
            var requiredTags = messageXml.Descendants(universalSource.RequiredXmlTag)
                .Where(tag => !String.IsNullOrWhiteSpace(tag.Value));

            if (!requiredTags.Any())
            {
                logger.LogWarning("No required xml tag " + universalSource.RequiredXmlTag + " for topic " + universalSource.TopicName);
                continue;
            }

            // In multiple mode each matching tag picks its own queue; otherwise the source's topic
            // name is used once. The body is the reserialized XML without indentation, not the raw
            // form text.
            if (universalSource.IsMultiple)
            {
                foreach (var tag in requiredTags)
                {
                    // For example, TopicName "Orders-" and tag value "ShopA" give the queue
                    // "orders-shopa"; repeated tag values send the same message to that queue
                    // again.
                    var topicName = universalSource.TopicName.ToLower() + tag.Value.ToLower();
                    producerService.SendMessage(
                        topicName,
                        messageXml.ToString(SaveOptions.DisableFormatting));
                }
            }
            else
            {
                producerService.SendMessage(
                    universalSource.TopicName.ToLower(),
                    messageXml.ToString(SaveOptions.DisableFormatting));
            }
        }
    }

    return Results.Ok();
});

app.MapPost("messages/file-watcher-cod", (FileWatcherMessageDto fileWatcherMessage,
    IProducerService producerService, ILogger<Program> logger) =>
{
    // A different subject is only logged; the event is still published.
    if (fileWatcherMessage.Subject != "filewatcher")
    {
        logger.LogWarning("No required subject - " + fileWatcherMessage.Subject + ".");
    }

    // Default serializer options keep the DTO's PascalCase property names in the published JSON.
    string messageContent = JsonSerializer.Serialize(fileWatcherMessage);
    producerService.SendMessage("cod-service-file-watcher", messageContent);

    return Results.Ok();
});

app.MapGet("messages/mq-config", (HttpRequest request, MQConfigService service) =>
{
    // A missing header gives an empty value, which converts to a null string.
    var clientId = request.Headers["ClientId"];

    // The checks run in order: authorization failure gives 403, a missing file gives 404, and a
    // failed read gives 409.
    var clientAuthorized = service.ClientAuthorized(clientId!);
    if (clientAuthorized.IsFailure)
        return request.Forbidden(clientAuthorized.Error);

    var configFileExistsResult = service.ConfigFileExists();
    if (configFileExistsResult.IsFailure)
        return request.NotFound(configFileExistsResult.Error);

    var configMessageQueueResult = service.ReadFromConfigFile();
    if (configMessageQueueResult.IsFailure)
        return request.Conflict(configMessageQueueResult.Error);

    return request.Ok(configMessageQueueResult.Value);
});

app.MapPut("messages/mq-config", async (PutMessageQueueConfigDto dto, HttpRequest request, MQConfigService service) =>
{
    var clientId = request.Headers["ClientId"];

    var clientAuthorized = service.ClientAuthorized(clientId!);
    if (clientAuthorized.IsFailure)
    {
        await request.Forbidden(clientAuthorized.Error);
        return;
    }

    // No existence check comes before the write; any exception it throws is handled by the
    // middleware.
    await service.WriteToConfigFileAsync(dto);

    await request.Ok<string?>(null);
});

var mqStoreOptions = app.Services.GetRequiredService<MQStoreOptions>();

app.Run(mqStoreOptions.MQ_SERVICES_SCHEME + "://*:" + mqStoreOptions.MQ_TRANSPORT_API_PORT);
