/*
 * Health-check contract: RabbitMQ connection result, current directory path, and file names in a
 * directory.
 */
using CSharpFunctionalExtensions;

namespace MQCommonLibrary.Services.HealthCheck;

public interface IHealthCheckService
{
    public Result RabbitMQConnect();

    public string GetCurrentDirectoryPath();
    
    public Result<IReadOnlyList<string>> GetFileNames(string directoryPath, string directoryName);
}
