/*
 * Health checks that report whether a named folder exists under a path and list its file names,
 * give the process working directory, and test that a RabbitMQ connection can be opened. Expected
 * failures come back as Result values with messages rather than exceptions.
 */
using CSharpFunctionalExtensions;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client.Exceptions;

namespace MQCommonLibrary.Services.HealthCheck;

public sealed class HealthCheckService : IHealthCheckService
{
    /// <summary>
    /// RabbitMQConnectionService is resolved from this provider on each RabbitMQConnect call, and
    /// GetRequiredService throws if it is not registered.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public HealthCheckService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public Result<IReadOnlyList<string>> GetFileNames(string directoryPath, string directoryName)
    {
        string path = Path.Combine(directoryPath, directoryName);

        if (!Directory.Exists(path))
            return Result.Failure<IReadOnlyList<string>>(
                $"Папка {directoryName} не существует! Сервер работает не корректно!");

        var directoryInfo = new DirectoryInfo(path);
        // Lists only top-level files, as bare names without a path, and an empty folder gives a
        // successful empty list.
        var fileNames = directoryInfo.GetFiles()
            .Select(x => x.Name)
            .ToList();

        return Result.Success<IReadOnlyList<string>>(fileNames);
    }

    public string GetCurrentDirectoryPath()
    {
        return Directory.GetCurrentDirectory();
    }

    public Result RabbitMQConnect()
    {
        var factory = _serviceProvider
            .GetRequiredService<RabbitMQConnectionService>()
            .InitializeConnectionFactory();

        try
        {
            // The connection is opened only to prove the broker is reachable and is disposed at
            // once; exceptions other than BrokerUnreachableException reach the caller.
            using var _ = factory.CreateConnection();
        }
        catch (BrokerUnreachableException)
        {
            return Result.Failure("Ошибка при подключении к серверу RabbitMQ.");
        }

        return Result.Success();
    }
}
