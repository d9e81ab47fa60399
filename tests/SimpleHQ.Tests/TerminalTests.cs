/*
 * Checks chat clearing, the terminal's bank pages and top-right value, and how bank and sell
 * commands are routed from host and client, using the stub world's sessions and network outbox. A
 * test sets up the host, usually with Bob joined, and then acts as the host or switches to Bob's
 * client session and delivers the queued messages, so Bob sees what the host sent. The shared
 * piece is the host's bank summary: BankNet holds it on the host after a deposit or join, and on a
 * client after delivery. Tests that list SimpleSell remove it in finally, because the plugin list
 * outlives the test.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using SimpleHQ.Core;
using Unity.Netcode;
using Xunit;

namespace SimpleHQ.Tests
{
    /// <summary>Clearing the chat, the terminal's bank pages and routing, and the host's bank as a client sees it.</summary>
    public class TerminalTests
    {
        /// <summary>
        /// The plugin GUID listed to make the host appear to have SimpleSell.
        /// </summary>
        private const string SimpleSellGuid = "local.simplesell";

        /// <summary>
        /// Strips color and size rich-text tags, opening or closing, and treats null as empty, so
        /// asserts compare the text a player reads.
        /// </summary>
        private static string Plain(string text) => Regex.Replace(text ?? "", "</?(color|size)[^>]*>", "");

        /// <summary>The top-right line a frame after typing, as the player reads it.</summary>
        private static string TopRight()
        {
            // The top-right line is read one frame after typing, so the test waits a frame first.
            StubWorld.Wait(UnityEngine.StubEngine.FrameSeconds);
            return Plain(StubWorld.Terminal.topRightText.text);
        }

        /// <summary>
        /// Counts the clear messages queued on the stub network.
        /// </summary>
        private static int ClearsSent() => StubNetwork.Outbox.Count(m => m.Name == ChatClear.ClearMsg);

        /// <summary>The host with Bob joined, and a client's machine for Bob after the host's work.</summary>
        private static void HostWithBob()
        {
            World.New();
            Assert.Null(StubWorld.Join("Bob"));
        }

        private static void AsBob()
        {
            // Switches to a client session as Bob, then delivers the queued network messages, such
            // as a clear or the bank summary, to it.
            StubWorld.StartSession(false, "Bob");
            StubWorld.Deliver();
        }

        // ---- the jobs ------------------------------------------------------------------------

        [Fact]
        public void ClearEmptiesTheHostsChatAndThroughTheMessageEveryClientsOnlyTheHostCanClearOthers()
        {
            HostWithBob();
            StubWorld.Chat("hello");
            // /clear me empties only the host's own chat and sends nothing.
            StubWorld.Chat("/clear me");
            Assert.Empty(World.Chat());
            Assert.Equal(0, ClearsSent());

            StubWorld.Chat("hello again");
            // A bare /clear on the host also queues one clear message for the clients.
            StubWorld.Chat("/clear");
            Assert.Empty(World.Chat());
            Assert.Equal(1, ClearsSent());

            // On Bob's machine his new line stays until the host's message is delivered, and then
            // his chat is empty too.
            StubWorld.StartSession(false, "Bob");
            StubWorld.Chat("hi");
            Assert.Equal(new[] { "Bob: hi" }, World.Chat());
            StubWorld.Deliver();
            Assert.Empty(World.Chat());

            // A client's own /clear is local and never sent as chat.
            StubWorld.Chat("still here");
            StubWorld.Chat("/clear");
            Assert.Empty(World.Chat());
            StubWorld.Chat("/clear all");
            // A client asking to clear everyone's chat gets a hint and still sends nothing.
            Assert.Equal(new[] { "HQ: Cleared your chat. Only the host can clear everyone's." }, World.Chat());
            Assert.Equal(0, ClearsSent());

            // A joined player without the plugin: its /clear reaches the host, which only hints.
            StubWorld.StartSession(true);
            StubWorld.Chat("kept");
            StubWorld.ChatAs("Bob", "/clear");
            Assert.Equal(new[] { "Host: kept", "HQ: Bob: install SimpleHQ to clear your own chat." }, World.Chat());
            Assert.Equal(0, ClearsSent());
        }

        [Fact]
        public void TerminalBankDepositsShowsThePageAnswersWithdrawAndHelpAndShowsTheValueTopRight()
        {
            HostWithBob();
            // Three scrap items worth 150 + 60 + 70 = 280 are spawned; deposit all banks them and
            // reports the result in chat.
            StubWorld.Spawn("Gold bar", 150);
            StubWorld.Spawn("Brass bell", 60);
            StubWorld.Spawn("Brass bell", 70);
            int credits = StubWorld.Terminal.groupCredits;
            StubWorld.Type("bank");
            // With an empty bank the top right shows credits only; once the bank holds value, its
            // total is added.
            Assert.Equal("$" + credits, TopRight());

            string page = StubWorld.Type("bank deposit all");
            Assert.Contains("Depositing all.\nThe result shows in chat.", page);
            Assert.StartsWith("HQ: Deposited 3 item(s), $280.", World.LastChat());

            page = StubWorld.Type("bank");
            // Items are grouped by name with counts and summed values: two bells give 60 + 70 =
            // 130.
            Assert.Contains("Total value: $280\nItems: 3\n\n* Gold bar x1   $150\n* Brass bell x2   $130\n", page);
            Assert.DoesNotContain("LOCKED", page);
            Assert.Equal($"${credits} $280", TopRight());

            // withdraw takes a partial name, and the bank value drops by the bar's 150, from 280
            // to 130.
            Assert.Contains("Withdrawing gold.", StubWorld.Type("bank withdraw gold"));
            Assert.StartsWith("HQ: Withdrew 1 Gold bar ($150).", World.LastChat());
            Assert.Equal($"${credits} $130", TopRight());

            int lines = World.Chat().Length;
            // An unknown word shows the help page and posts nothing.
            page = StubWorld.Type("bank foo");
            Assert.Contains("bank withdraw all             whole bank, by the door", page);
            Assert.Equal(lines, World.Chat().Length);

            // With the setting off, the top right returns to credits only.
            ModConfig.ShowBankOnTerminal.Value = false;
            Assert.Equal("$" + credits, TopRight());
        }

        [Fact]
        public void AClientShowsTheHostsBankOnceTheSummaryArrivesAndSendsItsCommandsAsChat()
        {
            HostWithBob();
            StubWorld.Spawn("Gold bar", 150);
            StubWorld.Chat("/bank deposit all");
            int credits = StubWorld.Terminal.groupCredits;

            StubWorld.StartSession(false, "Bob");
            // Before the host's summary reaches Bob, his page says there is no bank and his top
            // right shows credits only.
            Assert.Contains("No bank from the host. The host needs SimpleHQ installed.", StubWorld.Type("bank"));
            Assert.Equal("$" + credits, TopRight());

            // After delivery, Bob's page and top right show the host's bank.
            StubWorld.Deliver();
            Assert.Contains("Total value: $150\nItems: 1\n\n* Gold bar x1   $150\n", StubWorld.Type("bank"));
            Assert.Equal($"${credits} $150", TopRight());

            Assert.Contains("The result shows in chat.", StubWorld.Type("bank deposit all"));
            // A client's bank command goes out as chat with the ! prefix.
            Assert.Equal("Bob: !bank deposit all", World.LastChat());
        }

        // ---- the rules they rest on ------------------------------------------------------------

        [Fact]
        public void TheSummaryIsReadBackFieldForField()
        {
            try
            {
                HostWithBob();
                // Listing SimpleSell makes the host's flag true, and the public lobby makes Locked
                // true.
                StubWorld.ListPlugin(SimpleSellGuid, "SimpleSell", "1.0.0");
                StubWorld.Spawn("Gold bar", 150);
                StubWorld.Spawn("Brass bell", 60);
                StubWorld.Spawn("Brass bell", 70);
                StubWorld.Chat("/bank deposit all");
                StubWorld.SetLobbyPublic(true);
                Assert.Null(StubWorld.Join("Carl"));   // a player joining: the host publishes again
                // The host-side fields are captured as tuples to compare with what Bob decodes.
                var sent = (BankNet.Locked, BankNet.Total, BankNet.Count, BankNet.HostHasSimpleSell,
                            Groups: BankNet.Groups.Select(g => (g.Name, g.Count, g.Value)).ToArray());
                Assert.Equal((true, 280, 3, true), (sent.Locked, sent.Total, sent.Count, sent.HostHasSimpleSell));
                Assert.Equal(new[] { ("Gold bar", 1, 150), ("Brass bell", 2, 130) }, sent.Groups);

                AsBob();
                Assert.True(BankNet.Received);
                Assert.Equal((sent.Locked, sent.Total, sent.Count, sent.HostHasSimpleSell),
                             (BankNet.Locked, BankNet.Total, BankNet.Count, BankNet.HostHasSimpleSell));
                Assert.Equal(sent.Groups, BankNet.Groups.Select(g => (g.Name, g.Count, g.Value)));
                // Bob's page shows LOCKED from the flag he received.
                Assert.Contains("LOCKED: the lobby is public.", StubWorld.Type("bank"));
            }
            finally { Chainloader.PluginInfos.Remove(SimpleSellGuid); }
        }

        /// <summary>The summary after a second deposit, cut short: with only the trailing flag missing
        /// it still reads whole; cut into the groups, the previous summary stays.</summary>
        [Theory]
        [InlineData(1, 210, 2)]
        [InlineData(10, 150, 1)]
        public void ASummaryCutShortIsReadToItsEndOrLeavesThePreviousOne(int bytesCut, int total, int count)
        {
            HostWithBob();
            StubWorld.Spawn("Gold bar", 150);
            StubWorld.Spawn("Brass bell", 60);
            // Two deposits queue two summaries: first 150 over 1 item, then 210 over 2.
            StubWorld.Chat("/bank deposit gold bar");
            StubWorld.Chat("/bank deposit brass bell");
            Assert.Equal(210, BankNet.Total);

            StubWorld.StartSession(false, "Bob");
            var last = StubNetwork.Outbox.Last(m => m.Name == "SimpleHQ.Bank");
            // The last bank summary queued is shortened by the given number of bytes before
            // delivery to Bob.
            last.Bytes = last.Bytes.Take(last.Bytes.Length - bytesCut).ToArray();
            StubWorld.Deliver();
            // Cut by 1 byte, the last summary still reads as 210 over 2 items; cut by 10, the
            // earlier 150 over 1 stays. The flag reads false in both cases.
            Assert.Equal((total, count, false), (BankNet.Total, BankNet.Count, BankNet.HostHasSimpleSell));
            Assert.Contains($"Total value: ${total}\nItems: {count}\n", StubWorld.Type("bank"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ThePageSaysLockedOnlyInAPublicLobby(bool isPublic)
        {
            World.New();
            StubWorld.SetLobbyPublic(isPublic);
            Assert.Null(StubWorld.Join("Bob"));
            string page = StubWorld.Type("bank");
            // Only a public lobby adds the LOCKED line; the total shows either way.
            Assert.Equal(isPublic, page.Contains("LOCKED: the lobby is public. Host as Friends only,\nor /lobby friends with SimpleSell."));
            Assert.Contains("Total value: $0", page);
        }

        /// <summary>On a client each bank form goes to the host as chat with the alternate prefix, in the
        /// form the host's chat takes; other bank words show the help page and send nothing.</summary>
        [Theory]
        [InlineData("bank deposit 50", "!bank deposit 50", "Depositing 50.")]
        [InlineData("bank d all", "!bank deposit all", "Depositing all.")]
        [InlineData("bank withdraw Gold Bar 2", "!bank withdraw gold bar 2", "Withdrawing gold bar 2.")]
        [InlineData("bank w all", "!bank withdraw all", "Withdrawing all.")]
        [InlineData("bank auto on", "!bank auto on", "Turning auto deposit on.")]
        [InlineData("bank auto", "!bank auto", "Checking auto deposit.")]
        [InlineData("bank info", "!bank info", "Telling everyone how the bank works.")]
        [InlineData("bank l", "!bank list", "Listing the bank in chat.")]
        [InlineData("bank sell quota", "!sell bank quota", "Selling quota from the bank.")]
        [InlineData("sell bank 100", "!sell bank 100", "Selling 100 from the bank.")]
        [InlineData("bank foo", null, "bank deposit <amount|all>     store ship scrap")]
        [InlineData("bank deposit", null, "bank deposit <amount|all>     store ship scrap")]
        public void TheTerminalRoutesEachBankFormFromAClient(string typed, string sent, string onPage)
        {
            // Per the cases, the short forms d, w and l are spelled out, withdraw names are
            // lowercased, and bank sell X is sent as !sell bank X. Forms with sent null show the
            // help page and add no chat line.
            HostWithBob();
            AsBob();
            int lines = World.Chat().Length;
            Assert.Contains(onPage, StubWorld.Type(typed));
            if (sent == null) Assert.Equal(lines, World.Chat().Length);
            else Assert.Equal("Bob: " + sent, World.LastChat());
        }

        /// <summary>"sell …" (alone or not) is the game's unless the host has SimpleSell; then it is
        /// SimpleSell's /sell, posted by the host or sent by a client that read the host's summary.</summary>
        [Theory]
        [InlineData(false, false, "sell", null)]
        [InlineData(false, false, "sell 100", null)]
        [InlineData(false, true, "sell 100", null)]
        [InlineData(true, false, "sell 100", "Host: /sell 100")]
        [InlineData(true, false, "sell", "Host: /sell")]
        [InlineData(true, true, "sell 100", "Bob: !sell 100")]
        public void SellAtTheTerminalGoesToSimpleSellOnlyWhenTheHostHasIt(bool simpleSell, bool onClient, string typed, string chat)
        {
            try
            {
                World.New();
                if (simpleSell) StubWorld.ListPlugin(SimpleSellGuid, "SimpleSell", "1.0.0");
                Assert.Null(StubWorld.Join("Bob"));   // the host publishes its summary (and whether it has SimpleSell)
                if (onClient) AsBob();
                int lines = World.Chat().Length;
                string page = StubWorld.Type(typed);
                // Without SimpleSell on the host, sell is not understood on either side and
                // nothing is posted.
                if (chat == null)
                {
                    Assert.Contains("[The word \"" + typed + "\" is not understood here.]", page);
                    Assert.Equal(lines, World.Chat().Length);
                }
                else
                {
                    // A client's page says the line was sent; the host's page shows a SELL heading
                    // and posts /sell in chat.
                    Assert.Contains(onClient ? "Sent \"" + typed + "\" to the host." : "\n\n\nSELL\n\n", page);
                    Assert.Equal(chat, World.LastChat());
                }
            }
            finally { Chainloader.PluginInfos.Remove(SimpleSellGuid); }
        }

        [Fact]
        public void ChatSellAloneStaysPlainChat()
        {
            World.New();
            // Without SimpleSell, the host's /sell is posted as an ordinary chat line.
            StubWorld.Chat("/sell 5");
            Assert.Equal(new[] { "Host: /sell 5" }, World.Chat());
        }

        [Theory]
        [InlineData("bank")]
        [InlineData("bank deposit all")]
        [InlineData("sell bank 10")]
        public void DuringATournamentBankAndSellAreTheGames(string typed)
        {
            World.New();
            StubWorld.Spawn("Gold bar", 150);
            // Starting a tournament and agreeing makes it active.
            StubWorld.Chat("/tournament start");
            StubWorld.Chat("/agree");
            Assert.True(TournamentInfo.Active);
            // During the tournament the terminal treats these words as unknown, and a Count of 0
            // shows that no deposit took place.
            Assert.Contains("is not understood here.", StubWorld.Type(typed));
            Assert.Equal(0, BankNet.Count);
        }
    }
}
