/*
 * Calls DenpaManager in this process, without the bot. It covers starting the talker, finding its
 * window through the shared block dokudenpa_<id>, sending it commands, and the two ways
 * GetDenpaHWND gives up.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SSTPLib;
using Xunit;

namespace denpaircbot.Tests
{
    public class DenpaManagerTests
    {
        [Fact]
        public void KickDenpa_throws_when_the_talker_cannot_start()
        {
            // A path to no file must surface as ApplicationException with this message prefix.
            ApplicationException e = Assert.Throws<ApplicationException>(() => DenpaManager.DenpaManager.KickDenpa("/nonexistent/dokudenpa.exe", "missing"));
            Assert.StartsWith("毒電波の起動に失敗しました：", e.Message);
        }

        [Fact]
        public void KickDenpa_returns_the_talkers_window_and_SendCommand_reaches_it()
        {
            // A fresh id keeps the block name and the process match apart from other runs.
            string id = "kick" + Guid.NewGuid().ToString("N");
            IntPtr hwnd = DenpaManager.DenpaManager.KickDenpa(Path.Combine(Bot.BinDir, "dokudenpa.exe"), id);
            Assert.NotEqual(IntPtr.Zero, hwnd);
            Assert.Equal(hwnd, DenpaManager.DenpaManager.GetDenpaHWND(id));

            // A zero window reaches no one, so the talker keeps running; the real handle then
            // closes it.
            DenpaManager.DenpaManager.SendCommand(IntPtr.Zero, (IntPtr)1, "close");
            Assert.True(Bot.Running(id));
            DenpaManager.DenpaManager.SendCommand(hwnd, (IntPtr)1, "close");
            Assert.True(Bot.Until(() => !Bot.Running(id), 10));
        }

        [Fact]
        public async Task GetDenpaHWND_gives_up_without_a_block_or_a_handle()
        {
            string id = "none" + Guid.NewGuid().ToString("N");
            // This makes a block that exists at full size but holds no handle, since nothing
            // writes into it.
            FMO empty = new FMO("dokudenpa_" + id + "empty");
            empty.LockFMO(true, false);
            empty.UnLockFMO();

            // Both lookups run at once on pool threads, so the time each spends before giving up
            // overlaps.
            Task<Exception> noBlock = Task.Run(() => Record.Exception(() => DenpaManager.DenpaManager.GetDenpaHWND(id)));
            Task<Exception> noHandle = Task.Run(() => Record.Exception(() => DenpaManager.DenpaManager.GetDenpaHWND(id + "empty")));
            Assert.Equal("毒電波がFMOを持っていません", (await noBlock).Message);
            Assert.Equal("毒電波がFMOに書いていません", (await noHandle).Message);
        }
    }
}
