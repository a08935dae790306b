using DorreRio.App.Services;

namespace DorreRio.App.Tests;

public sealed class CustomerChatApiTests : ServerTest
{
    [Fact]
    public async Task ATextAndTheAgentsAnswerComeBackAndAStaleTokenIsRenewed()
    {
        // The user's side as CustomerChatService joins it: the session's chat identity and token renewal.
        using var session = Open();
        await session.OpenAsync(CancellationToken.None);
        using var chat = new CustomerChatApi(session.RefreshChatTokenAsync, server.Client());
        var me = (await session.GetChatIdentityAsync(CancellationToken.None))! with { Token = "stale" };
        // The agent is another visitor.
        using var agentAccount = new AccountApi(server.Client());
        // A different device id makes the agent a second visitor account.
        var agent = await agentAccount.LoginVisitorAsync("win_" + new string('2', 32), CancellationToken.None);
        using var agentChat = new CustomerChatApi(agentAccount.RefreshAccessTokenAsync, server.Client());
        var them = new CustomerChatIdentity(agent.IdCode!, await agentAccount.GetAccessTokenAsync(CancellationToken.None));

        await chat.SendAsync(me, agent.IdCode!, "text", "问题", CancellationToken.None);
        await agentChat.SendAsync(them, me.Owner, "text", "回答", CancellationToken.None);
        // Reads page 1 of up to 20 messages with null as the third argument; both messages must
        // come back in send order with the right senders.
        var page = await chat.MessagesAsync(me, agent.IdCode!, null, 1, 20, CancellationToken.None);

        Assert.Equal([(me.Owner, "问题"), (agent.IdCode!, "回答")], page.Items.Select(m => (m.From, m.Content)));
    }
}
