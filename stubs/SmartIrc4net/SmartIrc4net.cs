// A replacement of the SmartIrc4net IRC library: a plain IRC client over TCP, with only the members
// that denpaircbot calls.
namespace Meebey.SmartIrc4net {
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public enum SendType { Message, Action }

public class ConnectionException : Exception
{
    public ConnectionException(string message) : base(message) { }
}

public class IrcMessageData
{
    public string RawMessage;
    public string Nick;
    public string Message;
}

public class IrcEventArgs : EventArgs
{
    public IrcMessageData Data;
}

public class InviteEventArgs : EventArgs
{
    public string Channel;
}

public class ErrorEventArgs : EventArgs
{
    public string ErrorMessage;
}

public delegate void IrcEventHandler(object sender, IrcEventArgs e);
public delegate void InviteEventHandler(object sender, InviteEventArgs e);
public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);

public class IrcClient
{
    private Socket socket;
    private List<byte> received = new List<byte>();
    private object sendLock = new object();
    private DateTime lastSend = DateTime.MinValue;

    /// <summary>
    /// Defaults to 0 here, so lines go out with no gap unless the caller sets it; SmartIrc4net's
    /// own default is 200 ms.
    /// </summary>
    public int SendDelay;
    /// <summary>
    /// This stub never reads this field, so setting it tracks no channel state, whereas
    /// SmartIrc4net syncs channel and user state when it is true.
    /// </summary>
    public bool ActiveChannelSyncing;
    public Encoding Encoding = Encoding.UTF8;
    public bool IsConnected { get; private set; }

    public event ErrorEventHandler OnError;
    public event IrcEventHandler OnRawMessage;
    public event IrcEventHandler OnChannelMessage;
    public event IrcEventHandler OnChannelNotice;
    public event InviteEventHandler OnInvite;

    public void Connect(string[] addresses, int port)
    {
        foreach (string address in addresses) {
            try {
                socket = new TcpClient(address, port).Client;
                IsConnected = true;
                return;
            }
            catch (SocketException) {
            }
        }
        throw new ConnectionException("Could not connect to " + string.Join(",", addresses) + ":" + port);
    }

    public void Login(string nick, string realname, int usermode, string username)
    {
        WriteLine("NICK " + nick);
        WriteLine("USER " + username + " " + usermode + " * :" + realname);
    }

    public void RfcJoin(string channel)
    {
        WriteLine("JOIN " + channel);
    }

    public void RfcPart(string channel, string partMessage)
    {
        WriteLine("PART " + channel + " :" + partMessage);
    }

    public void SendMessage(SendType type, string destination, string message)
    {
        if (type == SendType.Action) {
            message = "\x01" + "ACTION " + message + "\x01";
        }
        WriteLine("PRIVMSG " + destination + " :" + message);
    }

    public void Disconnect()
    {
        IsConnected = false;
        socket.Close();
    }

    // Reads and dispatches one line; with blocking false it returns at once when none is waiting.
    public void ListenOnce(bool blocking)
    {
        string line;
        try {
            line = ReadLine(blocking);
        }
        catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException) {
            Fail(ex.Message);
            return;
        }
        if (line == null || line == "") {
            return;
        }

        // [:prefix] command params... [:trailing]
        IrcMessageData data = new IrcMessageData();
        data.RawMessage = line;
        string prefix = "";
        if (line.StartsWith(":")) {
            int space = line.IndexOf(' ');
            prefix = line.Substring(1, space - 1);
            line = line.Substring(space + 1);
        }
        int colon = line.IndexOf(" :");
        List<string> args = new List<string>((colon < 0 ? line : line.Substring(0, colon)).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        if (colon >= 0) {
            args.Add(line.Substring(colon + 2));
        }

        data.Nick = prefix.Split('!')[0];
        data.Message = args[args.Count - 1];
        IrcEventArgs e = new IrcEventArgs();
        e.Data = data;
        Raise(OnRawMessage, e);

        bool toChannel = args.Count > 2 && "#&+!".IndexOf(args[1][0]) >= 0;
        switch (args[0].ToUpper()) {
            case "PING":
                WriteLine("PONG :" + data.Message);
                break;
            case "PRIVMSG":
                if (toChannel) {
                    Raise(OnChannelMessage, e);
                }
                break;
            case "NOTICE":
                if (toChannel) {
                    Raise(OnChannelNotice, e);
                }
                break;
            case "INVITE":
                if (OnInvite != null) {
                    InviteEventArgs invite = new InviteEventArgs();
                    invite.Channel = data.Message;
                    OnInvite(this, invite);
                }
                break;
        }
    }

    private void Raise(IrcEventHandler handler, IrcEventArgs e)
    {
        if (handler != null) {
            handler(this, e);
        }
    }

    private string ReadLine(bool blocking)
    {
        while (true) {
            int end = received.IndexOf((byte)'\n');
            if (end >= 0) {
                string line = Encoding.GetString(received.GetRange(0, end).ToArray()).TrimEnd('\r');
                received.RemoveRange(0, end + 1);
                return line;
            }
            if (!blocking && !socket.Poll(0, SelectMode.SelectRead)) {
                return null;
            }
            byte[] buffer = new byte[4096];
            int count = socket.Receive(buffer);
            if (count <= 0) {
                throw new IOException("Connection closed by the server");
            }
            received.AddRange(new ArraySegment<byte>(buffer, 0, count));
        }
    }

    // Lines may come from two threads; SendDelay ms are kept between two of them.
    private void WriteLine(string line)
    {
        lock (sendLock) {
            TimeSpan wait = lastSend.AddMilliseconds(SendDelay) - DateTime.Now;
            if (wait > TimeSpan.Zero) {
                Thread.Sleep(wait);
            }
            try {
                socket.Send(Encoding.GetBytes(line + "\r\n"));
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException) {
                Fail(e.Message);
            }
            lastSend = DateTime.Now;
        }
    }

    private void Fail(string message)
    {
        if (!IsConnected) {
            return;
        }
        IsConnected = false;
        if (OnError != null) {
            ErrorEventArgs e = new ErrorEventArgs();
            e.ErrorMessage = message;
            OnError(this, e);
        }
    }
}
}
