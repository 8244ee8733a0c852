/*
 * Settings record that frmMain reads from and writes to an XML file, holding IRC connection and
 * talk-rate values.
 */
using System.Xml.Serialization;

namespace denpaircbot
{
	public class Option {
		public string server;
		public int port;
		public string channel;
		public string nick;
		public int randomtalk;
		public int hannoutalk;
		public string dokudenpaid;
		public string cmdstring;
		public bool isNoticeRead;
		public bool isChannelWrite;
	}

}
