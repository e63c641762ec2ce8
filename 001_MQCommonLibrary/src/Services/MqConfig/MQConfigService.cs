/*
 * Reads and writes MQConfig.json in the working directory and checks a caller's client id against
 * MQ_CONFIG_CLIENT_ID. Writes go one at a time through a static semaphore shared by every
 * instance, while reads take no lock and open the file with ReadWrite sharing. Reading a missing
 * file throws, so callers that want a Result check ConfigFileExists first.
 */
using MQCommonLibrary.Options;
using MQCommonLibrary.Services.MqConfig.DTO;
using System.Text.Json;
using CSharpFunctionalExtensions;

namespace MQCommonLibrary.Services.MqConfig;

public class MQConfigService
{
    private static readonly string _mqConfigFileName = "MQConfig.json";
    /// <summary>
    /// The full path is fixed once, at type initialization, from the working directory at that
    /// moment, but ConfigFileExists checks the bare name against the current directory at call
    /// time.
    /// </summary>
    private static readonly string _mqConfigFilePath = Path.Combine(Directory.GetCurrentDirectory(), _mqConfigFileName);
    private static readonly SemaphoreSlim _semaphore = new (1, 1);

    /// <summary>
    /// Comments in the file are skipped on read, and output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions _serializerOptions = new ()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    private readonly string _correctClientUniqueId;

    public MQConfigService(EnvironmentVariablesOptions environmentVariablesOptions)
    {
        _correctClientUniqueId = environmentVariablesOptions.MQ_CONFIG_CLIENT_ID;
    }

    public Result ConfigFileExists()
    {
        return File.Exists(_mqConfigFileName)
            ? Result.Success()
            : Result.Failure($"Файл настроек \"{_mqConfigFileName}\" не существует.");
    }

    public Result<GetMessageQueueConfigDto> ReadFromConfigFile()
    {
        Result configFileExistsResult = ConfigFileExists();
        if (configFileExistsResult.IsFailure)
            throw new InvalidOperationException(configFileExistsResult.Error);

        using var stream = File.Open(_mqConfigFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        var response = new GetMessageQueueConfigDto();

        try
        {
            // A file holding only the JSON literal null deserializes to null and is still returned
            // as a success.
            response = JsonSerializer.Deserialize<GetMessageQueueConfigDto>(stream, _serializerOptions);
        }
        catch (JsonException)
        {
            return Result.Failure<GetMessageQueueConfigDto>(
                $"Содержимое файла конфигурационных настроек {_mqConfigFileName} не соответствует формату JSON.");
        }

        return Result.Success(response);
    }

    public async Task WriteToConfigFileAsync(PutMessageQueueConfigDto dto)
    {
        await _semaphore.WaitAsync();

        try
        {
            // FileMode.Create truncates an existing file, so the new JSON fully replaces the old
            // content.
            using (var stream = File.Open(_mqConfigFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                await JsonSerializer.SerializeAsync(stream, dto, _serializerOptions);
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public Result ClientAuthorized(string clientId)
    {
        // The check is an exact, case-sensitive ordinal string comparison.
        return _correctClientUniqueId == clientId
            ? Result.Success()
            : Result.Failure($"Доступ запрещён, так как текущий пользователь не прошёл авторизацию.");
    }
}
