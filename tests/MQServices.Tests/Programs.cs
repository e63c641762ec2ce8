/*
 * Fixture shared by all test classes. Its constructor starts the programs and waits until they
 * answer, and Dispose kills them. In between, it offers shared helpers: a multipart post to the
 * transport API, direct RabbitMQ reads and writes on a queue, a polling loop, and a wait for mail.
 */
using System.Diagnostics;
using System.Text;
using netDumbster.smtp;
using RabbitMQ.Client;
using Xunit;

namespace MQServices.Tests;

/// <summary>
/// Starts, once for all tests, the stand-in for the configuration service and the four built programs,
/// each from its own output folder, and a fake SMTP server on the port that LoodsmanCommon.ini names.
/// </summary>
public sealed class Programs : IDisposable
{
    public const string TransportApi = "http://localhost:5152/";
    public const string TransformApi = "http://localhost:5153/";
    public const string AgentApi = "http://localhost:5155/";

    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// This is the name of the folder above the test's output folder, the build configuration. For
    /// .../bin/Release/net10.0/ it is Release, so OutputFolder finds the programs built the same
    /// way.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    private readonly List<Process> _processes = new();

    public SimpleSmtpServer Smtp { get; } = SimpleSmtpServer.Start(2525);

    public HttpClient Http { get; } = new();

    /// <summary>
    /// It is taken before any program starts, so logs written at or after it belong to this run.
    /// </summary>
    public DateTime Started { get; } = DateTime.UtcNow;

    public Programs()
    {
        Start("stubs/CodService", "CodService");
        // Any answer, even a 404, shows that the stub is listening. The other programs load
        // settings from it as they start.
        WaitFor("http://localhost:8079/", _ => true);
        Start("003_MQTransformAPI", "MQTransformAPI");
        Start("002_MQTransportAPI", "MQTransportAPI");
        Start("005_MQHandlerLoodsmanAgent", "MQHandlerLoodsmanAgent");
        Start("004_MQHandlerMail", "MQHandlerMail");

        // Only the three programs with an HTTP address are polled, so the mail handler's start is
        // not awaited.
        foreach (var api in new[] { TransportApi, TransformApi, AgentApi })
            WaitFor(api + "healthcheck", response => response.IsSuccessStatusCode);
    }

    public static string OutputFolder(string folder) => Path.Combine(Root, folder, "bin", Configuration, "net10.0");

    public Task<HttpResponseMessage> SendFormalMessages(params string[] messages)
    {
        var form = new MultipartFormDataContent();
        foreach (var message in messages)
            form.Add(new StringContent(message), "messages");

        return Http.PostAsync(TransportApi + "messages/send-formal-message", form);
    }

    /// <summary>Takes all messages of a queue from RabbitMQ.</summary>
    public static List<string> TakeAll(string queue)
    {
        using var connection = new ConnectionFactory().CreateConnection();
        using var channel = connection.CreateModel();
        // Declaring the queue first means that taking from a queue no message has created yet
        // returns nothing instead of failing. The broker refuses a declaration whose flags differ
        // from those of an existing queue.
        channel.QueueDeclare(queue, true, false, false, null);

        var messages = new List<string>();
        // With auto-acknowledge, each get removes its message, so the queue is left empty. The
        // loop ends when BasicGet returns null.
        while (channel.BasicGet(queue, true) is { } result)
            messages.Add(Encoding.UTF8.GetString(result.Body.ToArray()));

        return messages;
    }

    public static void Publish(string queue, string message, DateTimeOffset timestamp)
    {
        using var connection = new ConnectionFactory().CreateConnection();
        using var channel = connection.CreateModel();
        channel.QueueDeclare(queue, true, false, false, null);

        var properties = channel.CreateBasicProperties();
        // AMQP timestamps hold whole seconds, so any fraction of a second is dropped.
        properties.Timestamp = new AmqpTimestamp(timestamp.ToUnixTimeSeconds());
        channel.BasicPublish(string.Empty, queue, properties, Encoding.UTF8.GetBytes(message));
    }

    /// <summary>Waits for the mail whose subject is given.</summary>
    public SmtpMessage WaitForMail(string subject)
    {
        SmtpMessage? mail = null;
        // The lambda keeps the match in mail. 300 tries give about 30 seconds.
        Eventually(() => (mail = Smtp.ReceivedEmail.FirstOrDefault(m => m.Subject == subject)) is not null, 300, "No mail with subject " + subject);
        return mail!;
    }

    /// <summary>Creates a template or transform file through 003's {kind}/create.</summary>
    public Task<HttpResponseMessage> CreateFile(string kind, string fileName, string content) =>
        Http.PutAsync(TransformApi + kind + "/create",
            new MultipartFormDataContent { { new StringContent(content), "file", fileName } });

    /// <summary>Polls every 100 ms until done answers true, at most the given number of tries.</summary>
    public static void Eventually(Func<bool> done, int tries, string failure)
    {
        for (var i = 0; i < tries; i++)
        {
            if (done())
                return;

            Thread.Sleep(100);
        }

        throw new TimeoutException(failure);
    }

    private void Start(string folder, string name)
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(OutputFolder(folder), name + ".dll"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["MQ_CONFIG_CLIENT_ID"] = TransportApiTests.ClientId },
        })!;
        // Output is read asynchronously with no handler, so it is drained and a full pipe cannot
        // block the program.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    private void WaitFor(string url, Func<HttpResponseMessage, bool> ready) =>
        Eventually(() =>
        {
            try
            {
                // .Result wraps a refused connection in an AggregateException, which counts as not
                // ready. Other exceptions escape.
                return ready(Http.GetAsync(url).Result);
            }
            catch (AggregateException)
            {
                return false;
            }
        }, 600, url + " did not start");

    /// <summary>
    /// Climbs from the test's output folder to the folder that holds MQServices.slnx. TrimEnd is
    /// needed because GetDirectoryName of a path ending in / returns that same folder.
    /// </summary>
    private static string FindRoot(string directory) =>
        File.Exists(Path.Combine(directory, "MQServices.slnx")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/'))!);

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            process.Kill(true);
            process.WaitForExit();
        }

        Smtp.Stop();
        Http.Dispose();
    }
}

/// <summary>
/// Every class marked with this collection shares the one Programs instance, and xUnit runs a
/// collection's tests one after another.
/// </summary>
[CollectionDefinition(nameof(Programs))]
public class ProgramsCollection : ICollectionFixture<Programs>
{
}
