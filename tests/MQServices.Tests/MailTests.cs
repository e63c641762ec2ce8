/*
 * Checks the mail handler end to end. Messages sent through the transport API must reach the fake
 * SMTP server, transformed by the template that their notiname names, with invalid recipients
 * dropped and only resolvable cid images attached. A last test drives MessageHandlerService
 * directly against a RabbitMQ vhost that rabbitmqctl sets up.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using MQCommonLibrary.Options;
using MQCommonLibrary.Services;
using MQHandlerMail.ErrorHandler;
using MQHandlerMail.Options;
using MQHandlerMail.Services;
using Xunit;

namespace MQServices.Tests;

[Collection(nameof(Programs))]
public class MailTests(Programs programs)
{
    [Fact]
    public async Task Mail_SendsTransformedMessageToItsRecipients()
    {
        // The GUID subject lets WaitForMail pick out this test's mail.
        var subject = Guid.NewGuid().ToString();

        (await programs.SendFormalMessages($"<message><notiname>MNS_SimpleMessage</notiname><subject>{subject}</subject>" +
            "<recipient>first@example.com</recipient><recipient>second@example.com</recipient></message>")).EnsureSuccessStatusCode();

        var mail = programs.WaitForMail(subject);
        Assert.Equal(["first@example.com", "second@example.com"], mail.ToAddresses.Select(a => a.Address));
        Assert.Equal("notify@localhost", mail.FromAddress.Address);
        Assert.Contains($"<h3>{subject}</h3>", mail.MessageParts[0].BodyData);
    }

    [Fact]
    public async Task Mail_SkipsInvalidRecipientAndUnknownCid_AttachesKnownCid()
    {
        var subject = Guid.NewGuid().ToString();
        // The template name is unique to this run because it is built from the first eight
        // characters of the subject.
        var template = "Cid" + subject[..8];
        (await programs.CreateFile("template", template + ".xsl",
            string.Format(TransformApiTests.PageTemplate, "<img src=\"cid:blank\"/><img src=\"cid:nosuch\"/>"))).EnsureSuccessStatusCode();
        try
        {
            (await programs.SendFormalMessages($"<message><notiname>{template}</notiname><subject>{subject}</subject>" +
                "<recipient>not an address</recipient><recipient>valid@example.com</recipient></message>")).EnsureSuccessStatusCode();

            var mail = programs.WaitForMail(subject);
            Assert.Equal(["valid@example.com"], mail.ToAddresses.Select(a => a.Address));
            // Only cid:blank is expected to resolve to an image that can be attached, so
            // cid:nosuch gets no part.
            Assert.Contains("Content-ID: <blank>", mail.Data);
            Assert.DoesNotContain("Content-ID: <nosuch>", mail.Data);
        }
        finally
        {
            // Deleting the template in finally keeps it out of the template lists that later tests
            // read.
            await programs.Http.DeleteAsync(Programs.TransformApi + "template/delete?fileName=" + template + ".xsl");
        }
    }

    [Fact]
    public void MessageHandlerService_ClosesConnectionOfFailedAttempt()
    {
        var vhost = "no-configure-" + Guid.NewGuid();
        Rabbitmqctl("add_vhost", vhost);
        // An empty configure pattern lets guest connect but not declare queues or exchanges in
        // this vhost, so the service's setup there is expected to fail.
        Rabbitmqctl("set_permissions", "-p", vhost, "guest", "^$", ".*", ".*");
        var service = new MessageHandlerService(new MessageHandlerOptions(), NullLogger<MessageHandlerService>.Instance,
            new ErrorHandler(NullLogger<ErrorHandler>.Instance), null!,
            new RabbitMQConnectionService(new MQConnectionOptions { UserName = "guest", VirtualHost = vhost }, new MQStoreOptions()));

        service.StartService();
        // This pause gives the service time to make its attempt and, if it doesn't close the
        // connection, to leave it open.
        Thread.Sleep(2000);
        // The list is taken before StopService, so a connection that only stopping would close
        // still shows up under this vhost's name.
        var connections = Rabbitmqctl("list_connections", "vhost");
        service.StopService();
        Rabbitmqctl("delete_vhost", vhost);

        Assert.DoesNotContain(vhost, connections);
    }

    private static string Rabbitmqctl(params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("rabbitmqctl", arguments) { RedirectStandardOutput = true })!;
        // All of standard output is read before WaitForExit, which keeps rabbitmqctl from blocking
        // on a full pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
