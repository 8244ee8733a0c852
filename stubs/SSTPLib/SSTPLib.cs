// A replacement of SSTPLib for Mono, with only what DenpaManager and the talker's stand-in call.
// FMO: a named block of memory shared between processes, a file in the temp folder mapped into memory.
// DSSTPSender: WM_COPYDATA between processes, carried over loopback TCP, since Mono has no window messages
// between processes. Each window that takes part listens on a port written to a file named after its handle.
namespace SSTPLib {
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public enum SSTPCharset { UTF8 }

public enum SSTPMethod { NOTIFY }

public class FMO
{
    private const int Size = 1024;
    private string path;
    private FileStream fs;
    private MemoryMappedFile map;
    private MemoryMappedViewAccessor view;
    public IntPtr m_hNativeAddress;

    public FMO(string name)
    {
        path = Path.Combine(Path.GetTempPath(), name);
    }

    // create: make the block when it doesn't exist; it lasts while its maker runs, as a named block does.
    // False when it doesn't exist (or is still being made), or another process holds the lock.
    public bool LockFMO(bool create, bool wait)
    {
        if (!create && (!File.Exists(path) || new FileInfo(path).Length < Size)) {
            return false;
        }
        if (fs == null) {
            fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            if (create) {
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => File.Delete(path);
            }
        }
        try {
            fs.Lock(0, Size);
        }
        catch (IOException) {
            return false;
        }
        if (map == null) {
            if (fs.Length < Size) {
                fs.SetLength(Size);
            }
            map = MemoryMappedFile.CreateFromFile(fs, null, Size, MemoryMappedFileAccess.ReadWrite, null, HandleInheritability.None, true);
            view = map.CreateViewAccessor();
            m_hNativeAddress = view.SafeMemoryMappedViewHandle.DangerousGetHandle();
        }
        return true;
    }

    public void UnLockFMO()
    {
        fs.Unlock(0, Size);
    }
}

public class SSTPMessage
{
    public SSTPCharset CharSet;
    public int HWnd;
    public SSTPMethod Method;
    public string Event;
    public string[] References = new string[0];

    public byte[] GetRequest()
    {
        StringBuilder sb = new StringBuilder(Method + " SSTP/1.1\r\nCharset: UTF-8\r\nEvent: " + Event + "\r\n");
        for (int i = 0; i < References.Length; i++) {
            sb.Append("Reference" + i + ": " + References[i] + "\r\n");
        }
        sb.Append("HWnd: " + HWnd + "\r\n\r\n");
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}

public static class DSSTPSender
{
    private const int WM_COPYDATA = 0x004A;
    private static List<IntPtr> listening = new List<IntPtr>();

    [StructLayout(LayoutKind.Sequential)]
    private struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    private static string PortFile(IntPtr hWnd)
    {
        return Path.Combine(Path.GetTempPath(), "sstp_hwnd_" + hWnd);
    }

    // Delivers data to window hWnd as WM_COPYDATA; false when the window isn't there or doesn't answer in time.
    public static bool SendWMCopyData(IntPtr hWnd, IntPtr myHwnd, byte[] data, int timeout)
    {
        Listen(myHwnd);
        try {
            using (TcpClient client = new TcpClient()) {
                if (!client.ConnectAsync(IPAddress.Loopback, int.Parse(File.ReadAllText(PortFile(hWnd)))).Wait(timeout)) {
                    return false;
                }
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = timeout;
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(myHwnd.ToInt64());
                writer.Write(data.Length);
                writer.Write(data);
                return stream.ReadByte() == 1;
            }
        }
        catch (Exception) {
            return false;
        }
    }

    // Makes window hWnd receive WM_COPYDATA from other processes; a window does so at its first send.
    public static void Listen(IntPtr hWnd)
    {
        lock (listening) {
            if (listening.Contains(hWnd)) {
                return;
            }
            listening.Add(hWnd);
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        File.WriteAllText(PortFile(hWnd), ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        Thread thread = new Thread(() => {
            while (true) {
                IntPtr sender;
                byte[] data;
                // Not AcceptTcpClient: under Mono a thread blocked in it can hold up the process's exit.
                using (TcpClient client = listener.EndAcceptTcpClient(listener.BeginAcceptTcpClient(null, null))) {
                    try {
                        BinaryReader reader = new BinaryReader(client.GetStream());
                        sender = new IntPtr(reader.ReadInt64());
                        data = reader.ReadBytes(reader.ReadInt32());
                        client.GetStream().WriteByte(1);
                    }
                    catch (IOException) {
                        continue;
                    }
                }
                Control window = Control.FromHandle(hWnd);
                if (window != null) {
                    window.BeginInvoke(new MethodInvoker(() => Dispatch(window, hWnd, sender, data)));
                }
            }
        });
        thread.IsBackground = true;
        thread.Start();
    }

    private static void Dispatch(Control window, IntPtr hWnd, IntPtr sender, byte[] data)
    {
        COPYDATASTRUCT cd = new COPYDATASTRUCT();
        cd.cbData = data.Length;
        cd.lpData = Marshal.AllocHGlobal(data.Length);
        IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(cd));
        try {
            Marshal.Copy(data, 0, cd.lpData, data.Length);
            Marshal.StructureToPtr(cd, lParam, false);
            Message m = Message.Create(hWnd, WM_COPYDATA, sender, lParam);
            window.WindowTarget.OnMessage(ref m);
        }
        finally {
            Marshal.FreeHGlobal(lParam);
            Marshal.FreeHGlobal(cd.lpData);
        }
    }
}
}
