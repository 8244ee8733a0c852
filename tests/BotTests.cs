/*
 * Runs the bot end to end. Each test starts denpaircbot.exe through Bot in a folder of its own
 * with a chosen ircbot.opt, and joins a channel as an IrcUser on the ngircd that the class fixture
 * starts once for the whole class. It then says lines and waits for the bot's answers or for its
 * exit. Each test uses its own channel and nick, so the tests' traffic does not mix on the shared
 * server.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace denpaircbot.Tests
{
    // The program as it runs: mono denpaircbot.exe beside the talker's stand-in, against ngircd.
    public class BotTests : IClassFixture<IrcServer>
    {
        /// <summary>
        /// The server shows this JOIN to users already in the channel. Tests wait for it before
        /// saying anything, because a line said earlier would never reach the bot.
        /// </summary>
        private const string Joined = "dokudenpa!~dokudenpa@127.0.0.1 JOIN";

        [Fact]
        public void Options_are_completed_at_start_and_saved_at_close()
        {
            using (IrcUser user = new IrcUser("opts", "#opts"))
            using (Bot bot = new Bot(Bot.Option("#opts")))
            {
                user.Assert(Joined);
                // 毒電波： is the command prefix. The same string later shows up in the saved file as
                // the cmdstring.
                user.Say("#opts", "毒電波：random=30");
                user.Assert("ランダムトーク率を１分あたり30％にしました");
                user.Say("#opts", "毒電波：close");
                // The talker runs as a process of its own, so its end is polled through a
                // command-line match on the bot's folder rather than by waiting on the bot's
                // process.
                Assert.True(bot.Process.WaitForExit(5000));
                Assert.True(Bot.Until(() => !Bot.Running(bot.Dir), 10), "the talker is still running");
                // The file holds the rate set over IRC, plus the nick and cmdstring that the
                // written ircbot.opt lacked, which the bot must have filled in at start.
                Assert.Contains("<randomtalk>30</randomtalk>", bot.SavedOption);
                Assert.Contains("<nick>dokudenpa</nick>", bot.SavedOption);
                Assert.Contains("<cmdstring>毒電波：</cmdstring>", bot.SavedOption);
            }
        }

        [Fact]
        public void First_start_writes_the_defaults_and_closes_when_the_server_is_not_reached()
        {
            // A null option writes no ircbot.opt. The defaults then name a server that cannot be
            // reached, so the bot exits. The 30 s wait leaves room for that failed connection.
            using (Bot bot = new Bot(null))
            {
                Assert.True(bot.Process.WaitForExit(30000));
                Assert.Contains("<server>servername</server>", bot.SavedOption);
                Assert.Contains("<hannoutalk>100</hannoutalk>", bot.SavedOption);
            }
        }

        [Fact]
        public void An_empty_server_or_channel_closes_at_once()
        {
            // The first option is written raw because Option always fills in the server. The
            // second gets an empty channel.
            using (Bot noServer = new Bot("<server></server><channel>#empty</channel>"))
            using (Bot noChannel = new Bot(Bot.Option("")))
            {
                Assert.True(noServer.Process.WaitForExit(15000));
                Assert.True(noChannel.Process.WaitForExit(15000));
            }
        }

        [Fact]
        public void A_talker_that_does_not_start_keeps_the_bot_off_IRC()
        {
            using (IrcUser user = new IrcUser("notalker", "#notalker"))
            using (Bot bot = new Bot(Bot.Option("#notalker"), false))
            {
                Assert.Null(user.WaitFor(Joined, 10));
                Assert.False(bot.Process.HasExited);
            }
        }

        [Fact]
        public void An_IRC_error_closes_the_bot()
        {
            // A bare listener on a free port accepts the bot's connection and closes it at once,
            // so the bot's first read fails. AcceptTcpClient blocks until the bot connects.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            using (Bot bot = new Bot(Bot.Option("#broken", "", ((IPEndPoint)server.LocalEndpoint).Port)))
            {
                server.AcceptTcpClient().Close();
                Assert.True(bot.Process.WaitForExit(5000));
            }
            server.Stop();
        }

        [Fact]
        public void Channel_lines_are_learned_and_said_back()
        {
            using (IrcUser user = new IrcUser("learner", "#learn"))
            using (new Bot(Bot.Option("#learn", "<hannoutalk>0</hannoutalk>")))
            {
                user.Assert(Joined);
                user.Say("#learn", "毒電波：");
                // Before anything is learned, the bare prefix gets an error line.
                user.Assert("PRIVMSG #learn :\u0001ACTION エラー>");
                // A line holding ": " must come back whole. Since it is the only learned line, the
                // bare prefix can answer only with it.
                user.Say("#learn", "hello: world");
                user.Say("#learn", "毒電波：");
                user.Assert("PRIVMSG #learn :\u0001ACTION hello: world\u0001");

                // At 100 every channel line draws a reply, and the expected one is "foo bar"
                // itself, the only learned line sharing its words.
                user.Say("#learn", "毒電波：hannou=100");
                user.Assert("反応トーク率を１回あたり100％にしました");
                user.Say("#learn", "foo bar");
                user.Assert("ACTION foo bar");
                user.Say("#learn", "毒電波：hannou");
                user.Assert("反応トーク率は１回あたり100％です。");
            }
        }

        [Fact]
        public void Commands_answer_in_plain_messages_and_notices_are_learned()
        {
            using (IrcUser user = new IrcUser("commander", "#cmd"))
            using (new Bot(Bot.Option("#cmd", "<isNoticeRead>true</isNoticeRead><isChannelWrite>true</isChannelWrite>")))
            {
                user.Assert(Joined);
                user.Send("NOTICE #cmd :noticed line");
                user.Say("#cmd", "said line");
                // Assert drops every line before its match, so the two asserts also check that the
                // notice was listed first.
                user.Say("#cmd", "毒電波：list");
                user.Assert("PRIVMSG #cmd :noticed line");
                user.Assert("PRIVMSG #cmd :said line");

                user.Say("#cmd", "毒電波：xyz");
                user.Assert("PRIVMSG #cmd :エラー>");
                user.Say("#cmd", "毒電波：silent");
                user.Assert("PRIVMSG #cmd :黙ります。");
                // No rate was set in this option, so the reported random rate is 0.
                user.Say("#cmd", "毒電波：random");
                user.Assert("ランダムトーク率は１分あたり0％です。");
            }
        }

        [Fact]
        public void An_invite_moves_the_bot()
        {
            using (IrcUser user = new IrcUser("inviter", "#from"))
            using (new Bot(Bot.Option("#from")))
            {
                user.Assert(Joined);
                // The user joins #to first, since IRC lets only members of a channel invite others
                // to it.
                user.Send("JOIN #to");
                user.Send("INVITE dokudenpa #to");
                // The JOIN must come before the PART. The user sees both lines because it sits in
                // both channels.
                user.Assert(Joined + " :#to");
                user.Assert("PART #from :#toに行って来まーす");
                user.Say("#to", "毒電波：random");
                user.Assert("PRIVMSG #to :\u0001ACTION ランダムトーク率は");
            }
        }

        [Fact]
        public void Random_talk_comes_within_a_minute()
        {
            using (IrcUser user = new IrcUser("listener", "#random"))
            using (new Bot(Bot.Option("#random", "<randomtalk>100</randomtalk>")))
            {
                user.Assert(Joined);
                user.Say("#random", "random line");
                // Allows the whole minute of a 100-per-minute rate, plus slack.
                user.Assert("ACTION random line", 75);
            }
        }
    }
}
