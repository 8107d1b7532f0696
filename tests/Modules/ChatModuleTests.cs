/*
 * Checks ChatModule on the host: a client's chat request is trimmed and broadcast with the
 * sender's client id and request id, and a second request at the same clock time is rejected back
 * to that client alone.
 */
using System.Linq;
using LanriZo.Modules;
using LanriZo.Protocol;
using Xunit;

namespace Tests.Modules;

public class ChatModuleTests
{
    [Fact]
    public void HostBroadcastsAClientLineAndRejectsTheNextOneTooSoon()
    {
        var net = new FakeNet();
        // The clock delegate always returns 10.0, so no time passes between the two requests.
        var chat = new ChatModule(() => "Host", () => "host", () => 10.0);
        chat.Attach(net);

        net.Receive(1, MessageType.ChatSendRequest, new ChatSendRequest { RequestId = 1, Text = "  hello  ", Channel = ChatChannel.All, SenderName = "Alice" });
        net.Receive(1, MessageType.ChatSendRequest, new ChatSendRequest { RequestId = 2, Text = "again", Channel = ChatChannel.All, SenderName = "Alice" });

        var (type, payload) = Assert.Single(net.Broadcasts);
        Assert.Equal(MessageType.ChatMessage, type);
        ChatMessage line = ChatMessage.Parser.ParseFrom(payload);
        Assert.Equal(1, line.SenderClientId);
        Assert.Equal(1L, line.RequestId);
        // The surrounding spaces of "  hello  " are trimmed before the broadcast.
        Assert.Equal("hello", line.Text);
        // The rejection is sent only to the requesting client; the single broadcast shows it is
        // not broadcast.
        var reject = Assert.Single(net.Sent, s => s.Type == MessageType.ChatRejected);
        Assert.Equal(1, reject.ClientId);
        Assert.Equal(2L, ChatRejected.Parser.ParseFrom(reject.Payload).RequestId);
    }
}
