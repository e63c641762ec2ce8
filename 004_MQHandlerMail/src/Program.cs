/*
 * Builds a Windows-service host with JSON configuration, logging, typed HTTP clients and container
 * registrations, then starts the queue handler only when mail settings were obtained.
 * CodMailOptions and the MQ store options are fetched from a remote service, blocking, the first
 * time each is resolved. The fetched mail options are compared with a default-constructed instance
 * to decide whether to start the handler. Either way the host runs, so the process stays up even
 * when no messages are handled.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MQCommonLibrary.Extensions;
using MQCommonLibrary.HttpClients;
using MQCommonLibrary.Options;
using MQCommonLibrary.Services;
using MQHandlerMail.ErrorHandler;
using MQHandlerMail.Options;
using MQHandlerMail.Services;

internal class Program
{
    private static void Main(string[] args)
    {
        // Makes the legacy code-page encodings available through Encoding.GetEncoding, since .NET
        // does not include them by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // A Windows service starts in the system directory, so the working directory is reset to
        // the executable's folder. The relative JSON paths below then resolve.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        IHostBuilder host = Host.CreateDefaultBuilder(args).UseWindowsService();

        host.ConfigureHostConfiguration((IConfigurationBuilder config) =>
        {
            // Both files are optional and reloaded when they change. For duplicate keys, the later
            // file wins.
            config
                .AddJsonFile("MQHandlerMail.json", true, true)
                .AddJsonFile("MQConfig.json", true, true);
        });

        host.AddLoggerService("MQHandlerMail", "mq-handler-mail");

        host.ConfigureServices((HostBuilderContext hostContext, IServiceCollection sc) =>
        {
            sc.AddHttpClient<ICodServiceHttpClient, CodServiceHttpClient>();
            sc.AddHttpClient<ITransformApiHttpClient, TransformApiHttpClient>();

            // The singleton handler keeps the mail client it receives for its whole lifetime. The
            // transient registration therefore gives a new instance per resolving service, not per
            // message.
            sc.AddSingleton<IMessageHandlerService, MessageHandlerService>();
            sc.AddTransient<IMailClientService, SmtpMailClientService>();
            sc.AddTransient<LinkedResourcesStorage>();
            sc.AddTransient<ErrorHandler>();

            sc.AddSingleton<RabbitMQConnectionService>();

            EnvironmentVariablesOptions environmentVariables = hostContext.Configuration.Get<EnvironmentVariablesOptions>();

            // A missing section falls back to default-constructed options.
            MailOptions mailOptions = hostContext.Configuration.GetSection("MailOptions").Get<MailOptions>() ?? new MailOptions();

            MessageHandlerOptions messageHandlerOptions = hostContext.Configuration.GetSection("MessageHandlerOptions").Get<MessageHandlerOptions>() ?? new MessageHandlerOptions();
            MQConnectionOptions mqConnectionOptions = hostContext.Configuration.GetSection("MQConnectionOptions").Get<MQConnectionOptions>() ?? new MQConnectionOptions();

            sc.AddSingleton(mqConnectionOptions);
            sc.AddSingleton(environmentVariables);
            sc.AddSingleton(mailOptions);
            sc.AddSingleton(messageHandlerOptions);

            // The factory blocks on .Result the first time the type is resolved, and the container
            // caches that instance. A failed call throws at resolution.
            sc.AddSingleton(
                (IServiceProvider sp) => sp.GetRequiredService<ICodServiceHttpClient>().GetMQStoreOptionsAsync().Result);
            sc.AddSingleton(
                (IServiceProvider sp) => sp.GetRequiredService<ICodServiceHttpClient>().GetCodMailOptionsAsync().Result);
        });

        IHost app = host.Build();

        ILogger<Program> logger = app.Services.GetRequiredService<ILogger<Program>>();

        // Resolving CodMailOptions here is what triggers the remote fetch.
        if (app.Services.GetRequiredService<CodMailOptions>() == new CodMailOptions())
        {
            // With default settings, the handler is never resolved or started, and the host runs
            // idle until it is stopped.
            logger.LogWarning("Не удалось получить настройки почты из КОД. Служба запущена без обработки сообщений.");
        }
        else
        {
            IMessageHandlerService messageHandlerService = app.Services.GetRequiredService<IMessageHandlerService>();
            messageHandlerService.StartService();
        }

        // Blocks until shutdown. On shutdown, the container disposes the handler it created, which
        // runs StopService.
        app.Run();
    }
}
