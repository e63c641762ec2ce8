/*
 * Hosts the agent as an ASP.NET minimal API that can run as a Windows service, exposing a
 * healthcheck and a per-user message-reading endpoint. Settings come from two optional JSON files,
 * and the message-reader and MQ connection sections fall back to defaults when absent.
 * MQStoreOptions, which supply the listen scheme and port, are fetched over HTTP from a remote
 * service when first resolved. Request errors flow through ErrorHandlerMiddleware, which depends
 * on the scoped error model and handler registered here.
 */
using MQCommonLibrary.Extensions;
using MQCommonLibrary.HttpClients;
using MQCommonLibrary.Options;
using MQCommonLibrary.Services;
using MQCommonLibrary.Services.HealthCheck;
using MQHandlerLoodsmanAgent.DTO;
using MQHandlerLoodsmanAgent.ErrorHandler;
using MQHandlerLoodsmanAgent.Models;
using MQHandlerLoodsmanAgent.Options;
using MQHandlerLoodsmanAgent.Services;
using System.Text;

class Program
{
    static void Main(string[] args)
    {
        // Registering the code-page provider makes legacy non-Unicode encodings available to
        // Encoding.GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // A Windows service starts in the system directory, so the base directory is set first to
        // let the relative JSON file paths resolve next to the executable.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        var builder = WebApplication.CreateBuilder(args);

        builder.Host.UseWindowsService();
        builder.Configuration.AddJsonFile("MQHandlerLoodsmanAgent.json", optional: true, reloadOnChange: true)
                             .AddJsonFile("MQConfig.json", optional: true, reloadOnChange: true);
        builder.Host.AddLoggerService("MQHandlerLoodsmanAgent", "mq-handler-loodsman-agent");

        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddCors();
        builder.Services.AddHttpClient<ICodServiceHttpClient, CodServiceHttpClient>();
        builder.Services.AddScoped<ErrorResponseModel>();
        builder.Services.AddScoped<ErrorHandler>();
        builder.Services.AddScoped<IMessageReaderService, MessageReaderService>();
        builder.Services.AddSingleton<RabbitMQConnectionService>();
        builder.Services.AddSingleton<IHealthCheckService, HealthCheckService>();

        var environmentVariablesOptions = builder.Configuration.Get<EnvironmentVariablesOptions>();
        var messageReaderOptions = builder.Configuration.GetSection("MessageReaderOptions").Get<MessageReaderOptions>() ?? new MessageReaderOptions();
        var mqConnectionOptions = builder.Configuration.GetSection("MQConnectionOptions").Get<MQConnectionOptions>() ?? new MQConnectionOptions();

        builder.Services.AddSingleton(mqConnectionOptions);
        builder.Services.AddSingleton(environmentVariablesOptions);
        builder.Services.AddSingleton(messageReaderOptions);
        // The factory blocks on the async HTTP call with .Result when MQStoreOptions is first
        // resolved, just before the app starts listening. A failure there propagates out of Main
        // and stops startup.
        builder.Services.AddSingleton(sp => sp.GetRequiredService<ICodServiceHttpClient>().GetMQStoreOptionsAsync().Result);

        var app = builder.Build();

        // Cors
        app.UseCors(x => x.AllowAnyHeader()
                          .AllowAnyMethod()
                          .AllowAnyOrigin());

        app.UseStatusCodePages();
        app.UseMiddleware<ErrorHandlerMiddleware>();

        // Overall health equals RabbitMQ health, since that is the only dependency checked.
        app.MapGet("healthcheck", (IHealthCheckService healthCheckService) =>
        {
            var rabbitMqResult = healthCheckService.RabbitMQConnect();
            var result = new HealthCheckDto
            {
                IsHealth = rabbitMqResult.IsSuccess,
                OSPlatformName = OSPlatformExtensions.GetOSPlatformName(),
                RabbitMQ = new()
                {
                    IsHealth = rabbitMqResult.IsSuccess
                }
            };

            return Results.Ok(result);
        });

        // userGuid is a required query value, and a missing one is rejected before the handler
        // runs. afterTimeUtc is optional, and omitting it returns every message in the queue.
        app.MapGet("messages", (IMessageReaderService messageReader, string userGuid, DateTime? afterTimeUtc) =>
        {
            var result = messageReader.ReadUserMessages(userGuid, afterTimeUtc);
            return Results.Ok(result);
        });

        var mqStoreOptions = app.Services.GetRequiredService<MQStoreOptions>();
        app.Run($"{mqStoreOptions.MQ_SERVICES_SCHEME}://*:{mqStoreOptions.MQ_HANDLER_LOODSMAN_AGENT_PORT}");
    }
}
