/*
 * Fetches a shared INI file from a remote configuration service and binds one of its sections into
 * an options object. Each public method makes one attempt. While the answer is missing or empty,
 * it retries every 15 seconds with no limit, so it returns only after the service answers. The
 * body is read as Windows-1251 text, re-encoded to the default encoding and bound through an INI
 * configuration provider. The mail section also has its password field decoded.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MQCommonLibrary.Options;

namespace MQCommonLibrary.HttpClients;

public class CodServiceHttpClient: ICodServiceHttpClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<CodServiceHttpClient> _logger;
    
    /// <summary>
    /// File name sent in the JSON body of every request; both public methods read sections of this
    /// one file.
    /// </summary>
    private const string LoodsmanCommonIni = "LoodsmanCommon.ini";

    private readonly string _baseUrl;

    public CodServiceHttpClient(
        HttpClient httpClient,
        ILogger<CodServiceHttpClient> logger,
        EnvironmentVariablesOptions envVariables)
    {
        _httpClient = httpClient;
        _logger = logger;

        _baseUrl = envVariables.COD_SERVICE_URL;
    }

    public async Task<MQStoreOptions> GetMQStoreOptionsAsync()
    {
        _logger.LogInformation("Загрузка настроек MQ_STORE из КОД ...");

        var resultStream = await GetMQStoreOptionsStreamAsync();

        // A null result from a failed request and an empty body both fall through to the polling
        // loop.
        if (resultStream is { Length: > 0 })
        {
            return GetMQStoreOptions(ConvertFromWindows1251ToDefault(resultStream));
        }

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));

        // WaitForNextTickAsync returns false only after the timer is disposed, which the using
        // block prevents. The loop therefore ends only through break, leaving resultStream
        // non-null and non-empty.
        while (await timer.WaitForNextTickAsync())
        {
            resultStream = await GetMQStoreOptionsStreamAsync();

            if (resultStream is { Length: > 0 })
            {
                break;
            }
        }

        return GetMQStoreOptions(ConvertFromWindows1251ToDefault(resultStream));
    }

    private async Task<MemoryStream?> GetMQStoreOptionsStreamAsync()
    {
        MemoryStream? resultStream = null;

        try
        {
            // The file is named in a JSON body {"FileName": ...} even though the verb is GET.
            var httpRequestMessage = new HttpRequestMessage(
                HttpMethod.Get,
                _baseUrl + "/file/1")
            {
                Content = JsonContent.Create(new
                {
                    FileName = LoodsmanCommonIni
                })
            };

            using var response = await _httpClient.SendAsync(httpRequestMessage);

            if (response.IsSuccessStatusCode)
            {
                await using var responseStream = await response.Content.ReadAsStreamAsync();
                var memoryStream = (MemoryStream)responseStream;
                // Copying into a fresh MemoryStream keeps the bytes usable after the response and
                // its stream are disposed at the end of this scope.
                var buffer = memoryStream.ToArray();
                resultStream = new MemoryStream(buffer);
            }
            else
            {
                // A non-success status is thrown only to reach the catch below. That catch logs it
                // with the body text and returns null, so the caller retries.
                throw new HttpRequestException(
                    await response.Content.ReadAsStringAsync(),
                    null,
                    response.StatusCode);
            }
        }
        catch (Exception e)
        {
            // Every failure, network errors included, is swallowed here; the null return is what
            // triggers the retry.
            _logger.LogError(e, e.Message);
            _logger.LogInformation("Повторная попытка загрузки настроек MQ_STORE из КОД ...");
        }

        return resultStream;
    }

    public async Task<CodMailOptions> GetCodMailOptionsAsync()
    {
        _logger.LogInformation("Загрузка настроек ServerOptions из КОД ...");

        var resultStream = await GetCodMailOptionsStreamAsync();

        if (resultStream is { Length: > 0 })
        {
            return GetCodMailOptions(ConvertFromWindows1251ToDefault(resultStream));
        }

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));

        while (await timer.WaitForNextTickAsync())
        {
            resultStream = await GetCodMailOptionsStreamAsync();

            if (resultStream is { Length: > 0 })
            {
                break;
            }
        }

        return GetCodMailOptions(ConvertFromWindows1251ToDefault(resultStream));
    }

    /// <summary>
    /// Same request as GetMQStoreOptionsStreamAsync, since both sections come from one file; only
    /// the retry log message differs.
    /// </summary>
    private async Task<MemoryStream?> GetCodMailOptionsStreamAsync()
    {
        MemoryStream? resultStream = null;

        try
        {
            var httpRequestMessage = new HttpRequestMessage(
                HttpMethod.Get,
                _baseUrl + "/file/1")
            {
                Content = JsonContent.Create(new
                {
                    FileName = LoodsmanCommonIni
                })
            };

            using var response = await _httpClient.SendAsync(httpRequestMessage);

            if (response.IsSuccessStatusCode)
            {
                await using var responseStream = await response.Content.ReadAsStreamAsync();
                var memoryStream = (MemoryStream)responseStream;
                var buffer = memoryStream.ToArray();
                resultStream = new MemoryStream(buffer);
            }
            else
            {
                throw new HttpRequestException(
                    await response.Content.ReadAsStringAsync(),
                    null,
                    response.StatusCode);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            _logger.LogInformation("Повторная попытка загрузки настроек ServerOptions из КОД ...");
        }

        return resultStream;
    }

    /// <summary>
    /// Decodes the whole stream as code page 1251 and writes it back with Encoding.Default, then
    /// rewinds to 0 so the INI provider reads from the start. Disposing the reader also disposes
    /// the input stream. On .NET Core, code page 1251 needs the code-pages encoding provider
    /// registered, otherwise GetEncoding throws.
    /// </summary>
    private static Stream ConvertFromWindows1251ToDefault(Stream stream)
    {
        using var iniStreamReader = new StreamReader(stream, encoding: System.Text.Encoding.GetEncoding(1251));
        var modifiedStream = new MemoryStream();
        modifiedStream.Write(System.Text.Encoding.Default.GetBytes(iniStreamReader.ReadToEnd()));
        modifiedStream.Position = 0;

        return modifiedStream;
    }

    /// <summary>
    /// Binds the MQ_STORE section onto a new MQStoreOptions; keys missing from the file keep the
    /// property defaults.
    /// </summary>
    private MQStoreOptions GetMQStoreOptions(Stream iniStream)
    {
        var options = new MQStoreOptions();

        new ConfigurationBuilder()
            .AddIniStream(iniStream)
            .Build()
            .GetSection("MQ_STORE")
            .Bind(options);

        _logger.LogInformation("Загрузка настроек MQ_STORE из КОД успешно завершена.");

        return options;
    }

    private CodMailOptions GetCodMailOptions(Stream iniStream)
    {
        var options = new CodMailOptions();

        new ConfigurationBuilder()
            .AddIniStream(iniStream)
            .Build()
            .GetSection("ServerOptions")
            .Bind(options);

        // The bound value is replaced by its decoded text before the options leave this class.
        options.SMTPPass = DecryptPassword(options.SMTPPass);

        _logger.LogInformation("Загрузка настроек ServerOptions из КОД успешно завершена.");

        return options;
    }

    /// <summary>
    /// Base64-decodes the value, XORs each byte with the single constant key and reads the result
    /// as code page 1251 text. Invalid Base64 makes Convert.FromBase64String throw FormatException;
    /// an empty string yields an empty string.
    /// </summary>
    internal static string DecryptPassword(string password)
    {
        const byte key = 117;

        var passwordBytes = Convert.FromBase64String(password);
        var decrypted = new byte[passwordBytes.Length];

        for (var i = 0; i < decrypted.Length; ++i)
        {
            decrypted[i] = (byte)(passwordBytes[i] ^ key);
        }

        return System.Text.Encoding.GetEncoding(1251).GetString(decrypted);
    }
}
