/*
 * Checks the agent program over HTTP: its health answer, and its messages endpoint, which returns
 * a user's messages as a JSON string array. Messages either go through the transport API or are
 * published straight into the per-user queue with a chosen timestamp, so that time filtering can
 * be tested.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace MQServices.Tests;

[Collection(nameof(Programs))]
public class AgentTests(Programs programs)
{
    [Fact]
    public async Task Healthcheck_NamesRabbitMQState()
    {
        var health = await programs.Http.GetFromJsonAsync<JsonObject>(Programs.AgentApi + "healthcheck");

        Assert.True((bool)health!["isHealth"]!);
    }

    [Fact]
    public async Task Messages_GiveEachUserTheMessageWithOnlyItsGuid()
    {
        // Fresh GUIDs keep this test's queues apart from those of other tests and earlier runs.
        string first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();

        (await programs.SendFormalMessages($"<message><subject>s</subject><recipientguid>{first}</recipientguid>" +
            $"<recipientguid>{second}</recipientguid></message>")).EnsureSuccessStatusCode();

        // The sent message named both users, and each is expected to get back a copy that holds
        // only their own recipientguid.
        Assert.Equal([$"<message><subject>s</subject><recipientguid>{first}</recipientguid></message>"], await Messages(first));
        Assert.Equal([$"<message><subject>s</subject><recipientguid>{second}</recipientguid></message>"], await Messages(second));
    }

    [Fact]
    public async Task Messages_LeaveOutOtherUsersOlderMessagesAndRecipients()
    {
        var user = Guid.NewGuid().ToString();
        var now = DateTimeOffset.UtcNow;
        // This one is published an hour back, so the afterTimeUtc filter below, set 30 minutes
        // back, is expected to drop it.
        Programs.Publish("agent-loodsman" + user, $"<m><recipientguid>{user}</recipientguid><text>old</text></m>", now.AddHours(-1));
        // This one sits in the same queue but names another user's GUID, so it is expected to be
        // left out.
        Programs.Publish("agent-loodsman" + user, $"<m><recipientguid>{Guid.NewGuid()}</recipientguid><text>other</text></m>", now);
        // The recipient element is expected to be removed from the copy that comes back.
        Programs.Publish("agent-loodsman" + user, $"<m><recipient>a@example.com</recipient><recipientguid>{user}</recipientguid><text>new</text></m>", now);

        var messages = await Messages(user, "&afterTimeUtc=" + now.AddMinutes(-30).UtcDateTime.ToString("O"));

        Assert.Equal([$"<m><recipientguid>{user}</recipientguid><text>new</text></m>"], messages);
    }

    [Fact]
    public async Task Messages_WithoutUserGuid_Answers400()
    {
        Assert.Equal(HttpStatusCode.BadRequest, (await programs.Http.GetAsync(Programs.AgentApi + "messages")).StatusCode);
    }

    private async Task<string[]?> Messages(string userGuid, string query = "") =>
        await programs.Http.GetFromJsonAsync<string[]>(Programs.AgentApi + "messages?userGuid=" + userGuid + query);
}
