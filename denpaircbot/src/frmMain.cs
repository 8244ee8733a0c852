/*
 * Runs an IRC bot whose replies come from a separate dokudenpa.exe process. The form loads
 * settings, then a worker thread launches that process, connects, joins the channel and polls for
 * IRC events. Channel messages that start with the command prefix become commands, and other
 * messages are forwarded as learning input and may trigger a reply. Commands reach the helper
 * through DenpaManager.SendCommand, and the helper answers with WM_COPYDATA, which WndProc decodes
 * and OnNOTIFYReceived posts to the channel. A one-minute timer adds random talk, and closing the
 * form stops the helper, waits for the worker and saves settings.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

using DenpaManager;
using Meebey.SmartIrc4net;

namespace denpaircbot
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Handlers attached in _mainloop run on the worker thread, because that thread is the one
        /// calling ListenOnce.
        /// </summary>
        public static IrcClient irc = new IrcClient();
        private Option opt;
        /// <summary>
        /// Set true only after the JOIN succeeds and cleared on closing to end the poll loop; the
        /// timer also checks it before talking.
        /// </summary>
        private bool isRunning;
        public Thread _mainThread;
        private OutPutDelegate outdel;
        private CloseDelegate closedel;
        /// <summary>
        /// Stays zero until KickDenpa succeeds, and closing sends "close" to the helper only when
        /// it is nonzero.
        /// </summary>
        private IntPtr _denpaHwnd = IntPtr.Zero;

        /// <summary>
        /// Captured on the UI thread in Load and handed to DenpaManager.SendCommand with every
        /// command; replies arrive as WM_COPYDATA in WndProc.
        /// </summary>
        private IntPtr thisHandle;

        private System.Random rand = new System.Random();

        private const int WS_CHILD = 0x40000000; //private child window
        private const int WS_VISIBLE = 0x10000000; // visible window
        private const int WM_DESTROY = 0x0002;
        private const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// Must keep this field order and sequential layout so that PtrToStructure in WndProc reads
        /// the Win32 COPYDATASTRUCT correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct COPYDATASTRUCT
        {
            public IntPtr dwData; // 識別用 32 ビット値
            public int cbData; // lpData の大きさ
            public IntPtr lpData; // 送信データへのポインタ
        }

        /// <summary>
        /// The delegates are built once so that _output and Exit can re-post themselves through
        /// BeginInvoke when called off the UI thread.
        /// </summary>
        public frmMain()
        {
            InitializeComponent();

            outdel = new OutPutDelegate(_output);
            closedel = new CloseDelegate(this.Close);
        }

        /// <summary>
        /// _CheckOption turns a null server or channel into "", so the checks below stop startup
        /// before any thread begins when either is empty.
        /// </summary>
        private void frmMain_Load(object sender, EventArgs e)
        {
            // オプション読み込み
            _LoadOption();
            _CheckOption();


            // 起動できなかったら終了
            if (opt.server == null || opt.server == "")
            {
                this.Close();
                return;
            }
            if (opt.channel == null || opt.channel == "")
            {
                this.Close();
                return;
            }
            // ワーカスレッド開始
            _mainThread = new Thread(new ThreadStart(_mainloop));
            _mainThread.Start();

            // 自身のハンドル
            thisHandle = this.Handle;

            // The timer interval is 60000 ms, so randomtalk acts as a percentage per minute.
            tmrRandomTalk.Start();
        }

        /// <summary>
        /// Appends one line to the log box on the UI thread, and calls from the worker return
        /// before the text appears.
        /// </summary>
        private void _output(string text)
        {
            // MonoではLoad中にInvokeRequiredがまだfalseなので、ワーカスレッドからも呼び出しを回す
            if (this.InvokeRequired || Thread.CurrentThread == _mainThread)
            {
                this.BeginInvoke(outdel, new object[] { text });
                return;
            }

            // Once the text passes 32767 characters, the box is cleared rather than trimmed, so
            // the log restarts from empty.
            if (txtMain.Text.Length > 32767)
                txtMain.Text = "";

            // Replacing an empty selection at the end appends without reassigning Text, and moving
            // the caret to the end again keeps the view on the newest line.
            txtMain.SelectionStart = txtMain.Text.Length;
            txtMain.SelectionLength = 0;
            txtMain.SelectedText = text + "\r\n";
            txtMain.SelectionStart = txtMain.Text.Length;
            txtMain.SelectionLength = 0;
        }


        /// <summary>
        /// Steps run in order: stop the timer so no new commands start, tell the helper to close,
        /// end the poll loop, then save settings so changes made at runtime persist. This also runs
        /// when Load closes the form early, so the settings file is written even when startup was
        /// refused.
        /// </summary>
        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            tmrRandomTalk.Stop();

            _output("毒電波に終了コマンドを送信中...");
            if (_denpaHwnd != IntPtr.Zero)
                _SendCommand("close");

            _output("メインスレッド終了待ち...");

            isRunning = false;
            if (_mainThread != null)
            {
                // Waits at most 10 seconds; the loop calls ListenOnce non-blocking and sleeps 100
                // ms, so it normally notices isRunning within about one cycle.
                _mainThread.Join(10000);
                if (_mainThread.IsAlive)
                    _mainThread.Abort();
            }

            _SaveOption();
        }

        #region メインスレッド処理
        /// <summary>
        /// Runs on the worker thread. If the helper fails to launch, the method returns without
        /// connecting and the form stays open, while connection failures close the form through
        /// Exit.
        /// </summary>
        private void _mainloop()
        {
            Thread.CurrentThread.Name = "Main";

            _output("毒電波を起動します...");
            try
            {
                _denpaHwnd = DenpaManager.DenpaManager.KickDenpa(Application.StartupPath + "\\dokudenpa.exe",opt.dokudenpaid);
            }
            catch (ApplicationException ex)
            {
                _output(ex.Message);
                return;
            }


            // before connect
            irc.SendDelay = 200; //ms
            irc.ActiveChannelSyncing = true;
            
            // events
            irc.OnError += new Meebey.SmartIrc4net.ErrorEventHandler(OnError);
            irc.OnRawMessage += new IrcEventHandler(OnRawMessage);
            
            // other stuffs
            irc.OnChannelMessage += new IrcEventHandler(irc_OnChannelMessage);
            irc.OnInvite += new InviteEventHandler(irc_OnInvite);
            
            // Notice読むが
            if(opt.isNoticeRead)
            	irc.OnChannelNotice += new IrcEventHandler(irc_OnChannelMessage);

			// Set before Connect so that all traffic is encoded and decoded as ISO-2022-JP.
			irc.Encoding = Encoding.GetEncoding("ISO-2022-JP");

            string[] serverlist = { opt.server};
            
            try
            {
                _output("サーバに接続しています...");
                _output("server:"+opt.server+" port:"+opt.port);
                irc.Connect(serverlist, opt.port);
            }
            catch (ConnectionException ex)
            {
                _output("サーバ接続失敗：" + ex.Message);
                Exit();
                return;
            }

            try
            {
                _output("ログイン中...");
                // The real name becomes "R.<nick>(Bot)", and the nick is also used as the user
                // name.
                irc.Login(opt.nick, "R." + opt.nick + "(Bot)", 0, opt.nick);
                _output("チャネル" + opt.channel + "にJOIN中...");
                irc.RfcJoin(opt.channel);

                _output("IRC参加成功");

                isRunning = true;
                while (isRunning)
                {
                    if (!irc.IsConnected)
                        break;

                    irc.ListenOnce(false);
                    Thread.Sleep(100);
                }
                irc.Disconnect();
            }
            catch (ConnectionException ex)
            {
                _output("接続中エラー：" + ex.Message);
                Exit();
            }
        }

        /// <summary>
        /// Joins the new channel before parting the old one, then updates opt.channel so later
        /// output goes there and the new channel is saved on close.
        /// </summary>
        private void irc_OnInvite(object sender, InviteEventArgs e)
        {
            _outIRC(e.Channel + "に Inviteされました");
            irc.RfcJoin(e.Channel);
            irc.RfcPart(opt.channel, e.Channel + "に行って来まーす");
            opt.channel = e.Channel;
        }

        /// <summary>
        /// Example with prefix "毒電波：": "毒電波：random=30" gives cmd "random=30", which splits into
        /// ["random","30"] and sets randomtalk to 30. A bare prefix asks for one random line.
        /// </summary>
        private void irc_OnChannelMessage(object sender, IrcEventArgs e)
        {
			string msg = e.Data.Message;
			if(msg.StartsWith(opt.cmdstring)){
				// 毒電波へのコマンド
				string cmd = msg.Substring(opt.cmdstring.Length);
				if(cmd == null || cmd == ""){
					// なければランダムトークコールのみ
					_SendCommand("dokudenpa");
				}else{
					string optstr = cmd.ToLower();
					string [] args = optstr.Split(new char[]{'='});
					switch(args[0]){
						// Called here on the worker thread, so Exit posts Close to the UI thread.
						case "close":
							Exit();
							break;
						case "黙れ":
						case "silent":
							opt.randomtalk = 0;
							opt.hannoutalk = 0;
							_outIRC("黙ります。");
							break;
						case "random":
						case "hannou":
							// If the number fails to parse, TryParse leaves 0, which silences that
							// kind of talk. Values are not clamped, so anything above 100 acts
							// like 100 and anything below 0 acts like 0.
							if(args.Length > 1){
								int num = 0;
								int.TryParse(args[1],out num);
								if(args[0] == "random"){
									opt.randomtalk = num;
									_outIRC("ランダムトーク率を１分あたり"+num+"％にしました");
								}else{
									opt.hannoutalk = num;
									_outIRC("反応トーク率を１回あたり"+num+"％にしました");
								}
							}else{
								if(args[0] == "random")
									_outIRC("ランダムトーク率は１分あたり"+opt.randomtalk+"％です。");
								else
									_outIRC("反応トーク率は１回あたり"+opt.hannoutalk+"％です。");
							}
							break;

						default:
							// Passes cmd with its original case, not the lowercased form used for
							// matching.
							_SendCommand(cmd);
							break;
					}
				}

			}else{
				// 学習
				_SendCommand("gakusyu ("+e.Data.Nick+")"+e.Data.Message);
	            // rand.Next(100) returns 0 to 99, so a hannoutalk of 100 always replies and 0
	            // never does.
	            if (rand.Next(100) < opt.hannoutalk)
					_SendCommand("dokudenparandom " + e.Data.Message);
			}
        }


        private void _SendCommand(string text)
        {
			DenpaManager.DenpaManager.SendCommand(_denpaHwnd,thisHandle,text);
		}


        /// <summary>
        /// Any IRC error closes the whole form, which also stops the helper and saves settings.
        /// </summary>
        public void OnError(object sender, Meebey.SmartIrc4net.ErrorEventArgs e)
        {
            _output("Error: "+e.ErrorMessage);
            Exit();
        }

        public void OnRawMessage(object sender, IrcEventArgs e)
        {
            _output("Received: " + e.Data.RawMessage);
        }



		/// <summary>
		/// Runs on the UI thread. It copies cbData bytes from the sender, decodes them as UTF-8,
		/// and handles only text that starts with "NOTIFY". Setting Result to 1 reports the message
		/// as handled.
		/// </summary>
		protected override void WndProc( ref System.Windows.Forms.Message m )
		{
			if( m.Msg == WM_COPYDATA )
			{
                COPYDATASTRUCT cd = (COPYDATASTRUCT)Marshal.PtrToStructure( m.LParam , typeof( COPYDATASTRUCT ) );
                if( cd.cbData > 0 )
				{
                    byte[] data = new byte[cd.cbData];
                    Marshal.Copy( cd.lpData , data , 0 , cd.cbData );
                    string text = Encoding.UTF8.GetString( data );

					if(text.StartsWith("NOTIFY"))
						OnNOTIFYReceived(text);
                }
                m.Result = (IntPtr)1;
			}else{
				base.WndProc (ref m);
			}
		}
        /// <summary>
        /// Parses "Key: value" lines, splitting at the first colon and trimming only the value.
        /// Lines without a colon are skipped, and a repeated key keeps its last value. Example:
        /// "Event: OnDokudenpaDokudenpaResult\nReference0: hi" posts "hi".
        /// </summary>
        private void OnNOTIFYReceived(string text)
        {
            text = text.Replace("\r\n", "\n");
            string[] li = text.Split(new char[] { '\n' });
            Dictionary<string, string> di = new Dictionary<string, string>();

            for (int i = 0; i < li.Length; i++)
            {
                string str = li[i];
                string[] sip = str.Split(new char[] { ':' }, 2);
                if (sip.Length == 2)
                {
                    string key = sip[0];
                    string value = sip[1].Trim();
                    di[key] = value;
                }
            }

            string ev = "";
            if (!di.ContainsKey("Event"))
            {
                return;
            }
            ev = di["Event"];

            switch (ev)
            {
                case "OnDokudenpaDokudenpaResult":
                    if (!di.ContainsKey("Reference0"))
                    {
                        return;
                    }
                    else
                    {
                        _outIRC(di["Reference0"]);
                    }
                    break;
                case "OnDokudenpaError":
                    if (!di.ContainsKey("Reference0"))
                    {
                        return;
                    }
                    _outIRC("エラー>" + di["Reference0"]);
                    break;
                // Reference0 holds a count N, and Reference1 to ReferenceN are posted in order,
                // with missing ones skipped. A count that is not a number becomes 0, so nothing is
                // posted.
                case "OnDokudenpaCommandResult":
                    {
                        if (!di.ContainsKey("Reference0"))
                        {
                            return;
                        }
                        int num = 0;
                        int.TryParse(di["Reference0"],out num);
                        for(int i = 1;i<=num;i++){
	                        if (di.ContainsKey("Reference" + i))
	                            _outIRC(di["Reference" + i]);
	                    }
                        break;

                    }
            }

        }

        /// <summary>
        /// Logs the text locally, then sends it to the current channel as a CTCP ACTION, or as a
        /// plain message when isChannelWrite is set.
        /// </summary>
        private void _outIRC(string text)
		{
			_output(text);
			SendType type = SendType.Action;
			if(opt.isChannelWrite)
				type = SendType.Message;
			irc.SendMessage(type,opt.channel,text);
		}
		#endregion
        /// <summary>
        /// Can be called from any thread; calls from other threads post Close to the UI thread and
        /// return at once.
        /// </summary>
        public void Exit()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(closedel);
                return;
            }

            this.Close();
        }

		#region オプション処理
		/// <summary>
		/// Reads ircbot.opt from the startup folder. A missing or unreadable file leaves opt null,
		/// so _CheckOption then builds the defaults.
		/// </summary>
		private void _LoadOption()
		{
			FileInfo fi = new FileInfo(Application.StartupPath + @"\ircbot.opt");
			Option op = null;
			if(fi.Exists){
				FileStream fs=null;
               try{
					fs = fi.Open(FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
					XmlSerializer xs = new XmlSerializer(typeof(Option));
					op = (Option)xs.Deserialize(fs);
				}catch(Exception ex){
					MessageBox.Show(this,"オプション読み込みに失敗しました："+ex.Message,"エラー");
				}finally{
					if(fs != null)
						fs.Close();
				}
			}
			if(op != null)
				opt = op;
		}
		/// <summary>
		/// Fills in defaults for missing fields, and a port of 0 becomes 6667. Server and channel
		/// become "" rather than defaults, so Load rejects them, and the talk rates are left as
		/// loaded.
		/// </summary>
		private void _CheckOption()
		{
			if(opt == null){
				opt = new Option();
				opt.server = "servername";
				opt.port = 6667;
				opt.channel = "channelname";
				opt.nick = "dokudenpa";
				opt.hannoutalk = 100;
				opt.randomtalk = 10;
				opt.dokudenpaid = "ircbot1";
				opt.cmdstring = "毒電波：";
				opt.isNoticeRead = false;
				opt.isChannelWrite = false;
			}
			if(opt.server == null)
				opt.server = "";
			if(opt.port == 0)
				opt.port = 6667;
			if(opt.channel == null)
				opt.channel = "";
			if(opt.nick == null || opt.nick == "")
				opt.nick = "dokudenpa";
			if(opt.dokudenpaid == null || opt.dokudenpaid == "")
				opt.dokudenpaid = "ircbot1";
			if(opt.cmdstring == null || opt.cmdstring == "")
				opt.cmdstring = "毒電波：";
		}
		/// <summary>
		/// FileMode.Create overwrites any existing file, and a write failure shows a message box
		/// without stopping the close.
		/// </summary>
		private void _SaveOption()
		{
			FileInfo fi = new FileInfo(Application.StartupPath + @"\ircbot.opt");
			FileStream fs=null;
			try{
				fs = fi.Open(FileMode.Create,FileAccess.Write,FileShare.ReadWrite);
				XmlSerializer xs = new XmlSerializer(typeof(Option));
				xs.Serialize(fs,opt);
			}catch(Exception ex){
				MessageBox.Show(this,"オプション書き込みに失敗しました："+ex.Message,"エラー");
			}finally{
				if(fs != null)
					fs.Close();
			}
		}

		#endregion

		/// <summary>
		/// Runs once a minute, and only while the loop is running. Example: a randomtalk of 10 asks
		/// for a random line about once every ten minutes on average.
		/// </summary>
		private void tmrRandomTalk_Tick(object sender, EventArgs e)
		{
			if(isRunning){
				if (rand.Next(100) < opt.randomtalk)
		            _SendCommand("dokudenpa");
			}
		}

		#region Delegate
		private delegate void OutPutDelegate(string text);
		private delegate void CloseDelegate();
		#endregion

	}
}
