// A stand-in for the talker program dokudenpa.exe: it remembers the lines it is taught and says them back.
// It publishes its window in the block dokudenpa_<id> and speaks SSTP NOTIFY over WM_COPYDATA (SSTPLib).
namespace dokudenpa {
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using SSTPLib;

public class Dokudenpa : Form
{
    private const int WM_COPYDATA = 0x004A;
    private FMO fmo;
    private List<string> lines = new List<string>();
    private Random rand = new Random();

    [STAThread]
    static void Main(string[] args)
    {
        Application.Run(new Dokudenpa(args[0]));
    }

    public Dokudenpa(string id)
    {
        Text = "dokudenpa " + id;
        fmo = new FMO("dokudenpa_" + id);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        DSSTPSender.Listen(Handle);
        fmo.LockFMO(true, false);
        Marshal.WriteInt32(fmo.m_hNativeAddress, (int)Handle);
        fmo.UnLockFMO();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Marshal.WriteInt32(fmo.m_hNativeAddress, 0);
        base.OnFormClosed(e);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg != WM_COPYDATA) {
            base.WndProc(ref m);
            return;
        }
        byte[] data = new byte[Marshal.ReadInt32(m.LParam, IntPtr.Size)];
        Marshal.Copy(Marshal.ReadIntPtr(m.LParam, IntPtr.Size * 2), data, 0, data.Length);
        Dictionary<string, string> fields = new Dictionary<string, string>();
        foreach (string line in Encoding.UTF8.GetString(data).Split(new string[] { "\r\n" }, StringSplitOptions.None)) {
            int colon = line.IndexOf(": ");
            if (colon > 0) {
                fields[line.Substring(0, colon)] = line.Substring(colon + 2);
            }
        }
        m.Result = (IntPtr)1;
        if (!fields.ContainsKey("Event") || fields["Event"] != "OnDokudenpaCommand" || !fields.ContainsKey("Reference1")) {
            return;
        }
        IntPtr sender = (IntPtr)int.Parse(fields["Reference0"]);
        string command = fields["Reference1"];

        if (command == "close") {
            Close();
        } else if (command.StartsWith("gakusyu ")) {
            // gakusyu (nick)text
            string text = command.Substring("gakusyu ".Length);
            lines.Add(text.Substring(text.IndexOf(')') + 1));
        } else if (command == "list") {
            List<string> references = new List<string>(lines);
            references.Insert(0, lines.Count.ToString());
            Answer(sender, "OnDokudenpaCommandResult", references.ToArray());
        } else if (lines.Count == 0) {
            Answer(sender, "OnDokudenpaError", "nothing learned yet for " + command);
        } else if (command == "dokudenpa") {
            Answer(sender, "OnDokudenpaDokudenpaResult", lines[rand.Next(lines.Count)]);
        } else if (command.StartsWith("dokudenparandom ")) {
            List<string> words = new List<string>(command.Substring("dokudenparandom ".Length).Split(' '));
            List<string> sharing = lines.FindAll(line => Array.Exists(line.Split(' '), word => words.Contains(word)));
            if (sharing.Count == 0) {
                sharing = lines;
            }
            Answer(sender, "OnDokudenpaDokudenpaResult", sharing[rand.Next(sharing.Count)]);
        } else {
            Answer(sender, "OnDokudenpaError", "unknown command " + command);
        }
    }

    private void Answer(IntPtr hWnd, string ev, params string[] references)
    {
        SSTPMessage s = new SSTPMessage();
        s.CharSet = SSTPCharset.UTF8;
        s.HWnd = (int)Handle;
        s.Method = SSTPMethod.NOTIFY;
        s.Event = ev;
        s.References = references;
        DSSTPSender.SendWMCopyData(hWnd, Handle, s.GetRequest(), 3000);
    }
}
}
