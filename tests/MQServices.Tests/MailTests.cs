using Xunit;

namespace MQServices.Tests;

[Collection(nameof(Programs))]
public class MailTests(Programs programs)
{
    [Fact]
    public async Task Mail_SendsTransformedMessageToItsRecipients()
    {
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
        var template = "Cid" + subject[..8];
        (await programs.CreateFile("template", template + ".xsl",
            string.Format(TransformApiTests.PageTemplate, "<img src=\"cid:blank\"/><img src=\"cid:nosuch\"/>"))).EnsureSuccessStatusCode();
        try
        {
            (await programs.SendFormalMessages($"<message><notiname>{template}</notiname><subject>{subject}</subject>" +
                "<recipient>not an address</recipient><recipient>valid@example.com</recipient></message>")).EnsureSuccessStatusCode();

            var mail = programs.WaitForMail(subject);
            Assert.Equal(["valid@example.com"], mail.ToAddresses.Select(a => a.Address));
            Assert.Contains("Content-ID: <blank>", mail.Data);
            Assert.DoesNotContain("Content-ID: <nosuch>", mail.Data);
        }
        finally
        {
            await programs.Http.DeleteAsync(Programs.TransformApi + "template/delete?fileName=" + template + ".xsl");
        }
    }
}
