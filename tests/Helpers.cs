/*
 * IrcServer starts ngircd for one test class. Bot copies the built binaries into a fresh temp
 * folder and runs the bot there under mono. IrcUser is a raw IRC connection in ISO-2022-JP that
 * queues every line it receives. Processes are found by scanning /proc command lines for a folder
 * path or an id, which is how Bot.Dispose kills the bot and its talker and how tests see the
 * talker end. Until polls a condition every 200 ms up to a limit.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace denpaircbot.Tests
{
    // ngircd on the loopback port of the repo's ngircd.conf, for the tests of one class.
    public class IrcServer : IDisposable
    {
        /// <summary>
        /// Must equal the port set in ngircd.conf; IrcUser and Option both connect here.
        /// </summary>
        public const int Port = 16667;
        private Process ngircd;

        public IrcServer()
        {
            // -n keeps ngircd in the foreground, so this Process is the server itself and Kill
            // stops it.
            ngircd = Process.Start(new ProcessStartInfo("ngircd", "-n -f " + Path.GetFullPath(Path.Combine(Bot.BinDir, "..", "ngircd.conf"))) { UseShellExecute = false });
            // Waits up to 10 s for the port to accept a connection. A timeout is not reported, so
            // later connects would fail instead.
            Bot.Until(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } }, 10);
        }

        public void Dispose()
        {
            if (!ngircd.HasExited)
                ngircd.Kill();
        }
    }

    // denpaircbot.exe started as the README says, in a folder of its own with the ircbot.opt given.
    public class Bot : IDisposable
    {
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// TMPDIR points here too, so the FMO block and SSTPLib port files of each bot and its
        /// talker stay apart from other bots.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "denpabot" + Guid.NewGuid().ToString("N"));
        public readonly Process Process;

        public Bot(string option, bool withTalker = true)
        {
            Directory.CreateDirectory(Dir);
            // dokudenpa.exe is last in the array, so Take(4) leaves only the talker out.
            foreach (string file in new[] { "denpaircbot.exe", "DenpaManager.dll", "SSTPLib.dll", "Meebey.SmartIrc4net.dll", "dokudenpa.exe" }.Take(withTalker ? 5 : 4))
                File.Copy(Path.Combine(BinDir, file), Path.Combine(Dir, file));
            if (option != null)
                File.WriteAllText(Path.Combine(Dir, "ircbot.opt"), "<Option>" + option + "</Option>");
            ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(Dir, "denpaircbot.exe")) { UseShellExecute = false, WorkingDirectory = Dir };
            // Makes Mono match paths regardless of case and backslashes.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["TMPDIR"] = Dir;
            Process = Process.Start(psi);
        }

        public static string Option(string channel, string more = "", int port = IrcServer.Port)
        {
            return "<server>127.0.0.1</server><port>" + port + "</port><channel>" + channel + "</channel>" + more;
        }

        public string SavedOption { get { return File.ReadAllText(Path.Combine(Dir, "ircbot.opt")); } }

        public static int[] Pids(string part)
        {
            // Each /proc/<pid>/cmdline is read in turn. Entries that can't be read, such as
            // non-process folders or processes already gone, count as no match, and names that are
            // not numbers become 0 and are dropped.
            return Directory.GetDirectories("/proc").Where(d => { try { return File.ReadAllText(d + "/cmdline").Contains(part); } catch (Exception) { return false; } })
                .Select(d => int.TryParse(Path.GetFileName(d), out int pid) ? pid : 0).Where(pid => pid > 0).ToArray();
        }

        public static bool Running(string part)
        {
            return Pids(part).Length > 0;
        }

        public static bool Until(Func<bool> done, int seconds)
        {
            // done is checked before each 200 ms sleep, so the result is true as soon as it holds.
            // With seconds 10, it gets about 50 checks before returning false.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(200))
                if (DateTime.Now > end)
                    return false;
            return true;
        }

        public void Dispose()
        {
            // Kills the bot and any talker it started, since both command lines hold the folder
            // path. Errors are ignored because a process may end in between.
            foreach (int pid in Pids(Dir))
                try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
            Until(() => !Running(Dir), 10);
            Directory.Delete(Dir, true);
        }
    }

    // A person in the channel: says lines and reads what others say.
    public class IrcUser : IDisposable
    {
        private static readonly Encoding Jis = Encoding.GetEncoding("ISO-2022-JP");
        private readonly TcpClient tcp = new TcpClient("127.0.0.1", IrcServer.Port);
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public IrcUser(string nick, string channel)
        {
            StreamReader reader = new StreamReader(tcp.GetStream(), Jis);
            // The reader answers PING itself so the server keeps the user. It still queues every
            // line, PINGs included.
            new Thread(() => {
                try {
                    for (string line; (line = reader.ReadLine()) != null; lines.Add(line))
                        if (line.StartsWith("PING"))
                            Send("PONG" + line.Substring(4));
                } catch (IOException) { }
            }) { IsBackground = true }.Start();
            Send("NICK " + nick);
            Send("USER " + nick + " 0 * :" + nick);
            Send("JOIN " + channel);
            // 366 ends the NAMES reply that follows a JOIN, so the constructor returns only once
            // the user is in the channel.
            Assert(" 366 ");
        }

        public void Send(string line)
        {
            byte[] bytes = Jis.GetBytes(line + "\r\n");
            // The reader thread also sends, when it answers PING, so writes are serialized.
            lock (tcp)
                tcp.GetStream().Write(bytes, 0, bytes.Length);
        }

        public void Say(string channel, string text)
        {
            Send("PRIVMSG " + channel + " :" + text);
        }

        // The first line, from now on, that holds part; null when none comes in time.
        public string WaitFor(string part, int seconds = 20)
        {
            string line;
            // Each TryTake waits only for the time left, and Math.Max keeps that wait from going
            // negative. Lines without part are taken and lost, so later waits see only newer
            // lines.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); lines.TryTake(out line, TimeSpan.FromTicks(Math.Max(0, (end - DateTime.Now).Ticks)));)
                if (line.Contains(part))
                    return line;
            return null;
        }

        public string Assert(string part, int seconds = 20)
        {
            string line = WaitFor(part, seconds);
            // Fails the test, naming the text that never arrived.
            Xunit.Assert.True(line != null, "never came: " + part);
            return line;
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
