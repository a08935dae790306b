using DorreRio.App.Services;

namespace DorreRio.App.Tests;

public class CustomerChatApiTests
{
    [Fact]
    public async Task BothSidesComeBackInOrderAcrossPagesAndALaterSyncOnlyTheNew()
    {
        await using var server = await StubHost.StartAsync();
        using var userAccount = new AccountApi(server.Client());
        using var agentAccount = new AccountApi(server.Client());
        var user = await userAccount.LoginVisitorAsync("win_" + new string('1', 32), CancellationToken.None);
        var agent = await agentAccount.LoginVisitorAsync("win_" + new string('2', 32), CancellationToken.None);
        using var chat = new CustomerChatApi(userAccount.RefreshAccessTokenAsync, server.Client());
        using var agentChat = new CustomerChatApi(agentAccount.RefreshAccessTokenAsync, server.Client());
        // The user's identity starts with a token the server refuses, so the first request renews it.
        var me = new CustomerChatIdentity(user.IdCode!, "stale");
        var them = new CustomerChatIdentity(agent.IdCode!, await agentAccount.GetAccessTokenAsync(CancellationToken.None));

        for (var index = 0; index < 25; index++)
        {
            if (index % 2 == 0) await chat.SendAsync(me, agent.IdCode!, "text", $"问题{index}", CancellationToken.None);
            else await agentChat.SendAsync(them, user.IdCode!, "text", $"回答{index}", CancellationToken.None);
        }
        var first = await chat.MessagesAsync(me, agent.IdCode!, null, 1, 20, CancellationToken.None);
        var second = await chat.MessagesAsync(me, agent.IdCode!, null, 2, 20, CancellationToken.None);

        Assert.Equal((25, 20, 5), (first.Total, first.Items.Count, second.Items.Count));
        var history = first.Items.Concat(second.Items).ToArray();
        Assert.Equal(Enumerable.Range(0, 25).Select(index => index % 2 == 0 ? $"问题{index}" : $"回答{index}"), history.Select(m => m.Content));
        Assert.Equal(Enumerable.Range(0, 25).Select(index => index % 2 == 0 ? user.IdCode : agent.IdCode), history.Select(m => m.From));

        var cursor = history.Max(m => m.CreatedAt);
        await agentChat.SendAsync(them, user.IdCode!, "text", "还有问题吗", CancellationToken.None);
        var later = await chat.MessagesAsync(me, agent.IdCode!, cursor, 1, 20, CancellationToken.None);

        Assert.Equal("还有问题吗", Assert.Single(later.Items).Content);
    }
}
