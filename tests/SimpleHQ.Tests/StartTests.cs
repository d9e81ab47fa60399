/*
 * Checks that the loaded plugin answers /bank in chat with the empty-bank message, while an
 * ordinary line passes through as the host's chat, two lines in all.
 */
using Xunit;

namespace SimpleHQ.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadedPluginAnswersBankInChatAndLeavesPlainChat()
        {
            World.New();
            StubWorld.Chat("/bank");
            Assert.Equal("HQ: The bank is empty. /bank deposit <amount|all> stores scrap.", World.LastChat());
            StubWorld.Chat("hello");
            Assert.Equal("Host: hello", World.LastChat());
            Assert.Equal(2, World.Chat().Length);
        }
    }
}
