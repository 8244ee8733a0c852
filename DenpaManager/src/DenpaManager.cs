/*
 * Starts an external program with an id argument, waits until it writes its window handle into a
 * shared-memory block named after that id, and then sends that window SSTP NOTIFY messages.
 * KickDenpa starts the process and hands off to GetDenpaHWND, which polls the FMO under a lock.
 * SendCommand needs the handle that GetDenpaHWND returns, and it does nothing when that handle is
 * zero.
 */
namespace DenpaManager {
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

using SSTPLib;

public class DenpaManager
{
    public DenpaManager()
    {
    }

    public static IntPtr KickDenpa(String denpapath, String id)
    {
        try {
            Process dp;
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.Arguments = id;
            psi.FileName = denpapath;
            dp = Process.Start(psi);
            // Waiting for input idle lets the process reach its message loop before polling
            // begins; Dispose releases only the Process object, and the program keeps running.
            dp.WaitForInputIdle();
            dp.Dispose();
        }
        catch(Exception e) {
            throw new ApplicationException("毒電波の起動に失敗しました：" + e.Message, e);
        }

        return GetDenpaHWND(id);
    }

    public static IntPtr GetDenpaHWND(String id)
    {
        // Each loop runs at most 31 times (retry 30 down to 0) with one-second sleeps, so each
        // wait lasts about 31 seconds.
        int retry = 30;

        bool locked = false;
        FMO fmo = null;
        int hwnd = 0;

        try {
            //FMOを開いてロックをかける
            do {
                fmo = new FMO("dokudenpa_" + id);
                if (fmo.LockFMO(false, false)) {
                    locked = true;
                    break;
                }

                System.Threading.Thread.Sleep(1000);//１Sec
                retry--;
            } while (retry >= 0);

            if (!locked) {
                throw new ApplicationException("毒電波がFMOを持っていません");
            }

            //HWNDが設定されるまでごねる
            retry = 30;
            do {
                // The first four bytes of the block hold the handle as a 32-bit integer, and zero
                // means it is not yet written.
                hwnd = Marshal.ReadInt32(fmo.m_hNativeAddress);
                if (hwnd != 0) {
                    break;
                }

                System.Threading.Thread.Sleep(1000);//１Sec
                retry--;
            } while (retry >= 0);

            if (hwnd == 0) {
                throw new ApplicationException("毒電波がFMOに書いていません");
            }

        }
        finally {
            if (fmo != null) {
                // The lock is released only if it was taken, so a failure in the first loop has no
                // lock to release.
                if (locked) {
                    //ロックを解除
                    fmo.UnLockFMO();
                }
            }
        }

        return (IntPtr)hwnd;
    }

    public static void SendCommand(IntPtr denpaHwnd, IntPtr myHwnd, String text)
    {
        if (denpaHwnd == IntPtr.Zero) {
            return;
        }
        SSTPMessage s = new SSTPMessage();
        s.CharSet = SSTPCharset.UTF8;
        s.HWnd = (int)myHwnd;
        s.Method = SSTPMethod.NOTIFY;
        s.Event = "OnDokudenpaCommand";
        // References carry the sender's handle as decimal text first, then the command text.
        s.References = new string[]{((int)myHwnd).ToString(), text};

        DSSTPSender.SendWMCopyData(denpaHwnd, myHwnd, s.GetRequest(), 3000);
    }
}
}
