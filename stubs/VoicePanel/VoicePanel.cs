// Stand-in for the VoicePanel, the speech server program that VoiceClient drives on Windows, which
// is not rebuilt here. It runs the project's own CSP_Server under VoiceClient's server GUID on a
// thread of its own, answers from a VoiceMgr XML voice catalogue (VoiceMgr.xml beside it) and
// speaks with Debian's espeak-ng, into the requested file or into /dev/null.
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Windows.Threading;
using Fendania.AnaSpeech;
using Fendania.CommonUtils;
using Fendania.CSP_Library;

namespace VoicePanelStandIn
{
	public class VoicePanel
	{
		public const string ServerGUID = "{EE1BEF10-412F-11DE-8A39-0800200C9A66}";

		private static readonly string[] Commands = { VoiceCommon.VP_Cmd_Say, VoiceCommon.VP_Cmd_Say_Queue,
			VoiceCommon.VP_Cmd_Stop, VoiceCommon.VP_Cmd_Pitch, VoiceCommon.VP_Cmd_Speed, VoiceCommon.VP_Cmd_Volume };

		private readonly XmlDocument Catalogue = new XmlDocument();
		private DispatcherThread Thread;
		private Process Speech;

		public CSP_Server Server { get; private set; }
		public int Pitch { get; private set; } = VoiceParams.DEFAULT_PITCH;
		public int Speed { get; private set; } = VoiceParams.DEFAULT_SPEED;
		public int Volume { get; private set; } = VoiceParams.DEFAULT_VOLUME;

		public VoicePanel(string CatalogueFile = null)
		{
			Catalogue.Load(CatalogueFile ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VoiceMgr.xml"));
		}

		public void Start()
		{
			Thread = new DispatcherThread();
			Server = Thread.Run(() =>
			{
				CSP_Server NewServer = new CSP_Server();
				NewServer.GUID = ServerGUID;
				NewServer.OnServerReceivedMessage += Received;
				NewServer.Start();
				return NewServer;
			});
		}

		public void Stop()
		{
			Thread.Run(() =>
			{
				StopSpeech();
				Server.Dispose();
			});
			Thread.Dispose();
		}

		private void Received(string Client, uint Message, uint Param, string Text)
		{
			switch (Message)
			{
				case VoiceCommon.VP_QueryInfo:
					Server.MessageToClient(Client, VoiceCommon.VP_QueryInfo, 0, Catalogue.OuterXml);
					break;
				case VoiceCommon.VP_Command:
					Command(Client, XMLUtils.getRootElement(XMLUtils.getXMLFromString(Text)));
					break;
				case VoiceCommon.VP_Terminate:
					StopSpeech();
					Server.Dispose();
					break;
			}
		}

		/// <summary>
		/// Answers a VPRequest, then carries it out. pitch, speed and volume, on their own commands
		/// or on a say, are kept for the next say.
		/// </summary>
		private void Command(string Client, XmlNode Request)
		{
			string Name = XMLUtils.getChildNodeText(Request, "command");
			bool Say = Name == VoiceCommon.VP_Cmd_Say || Name == VoiceCommon.VP_Cmd_Say_Queue;
			XmlNode Voice = Say ? VoiceXML.GetVoiceNodeByAlias(Catalogue, XMLUtils.getChildNodeText(Request, "voice"), "", "", "", "") : null;
			XmlDocument Answer = VoiceXML.getResultSkeleton();
			if (Array.IndexOf(Commands, Name) < 0 || (Say && Voice == null))
			{
				VoiceXML.markXMLAsError(Answer, "1");
				Say = false;
			}
			Server.MessageToClient(Client, VoiceCommon.VP_Command, 0, Answer.OuterXml);
			Pitch = Common.StrToIntDef(XMLUtils.getChildNodeText(Request, "pitch"), Pitch);
			Speed = Common.StrToIntDef(XMLUtils.getChildNodeText(Request, "speed"), Speed);
			Volume = Common.StrToIntDef(XMLUtils.getChildNodeText(Request, "volume"), Volume);
			if (Name == VoiceCommon.VP_Cmd_Stop)
			{
				StopSpeech();
			}
			if (Say)
			{
				Speak(Client, Request, XMLUtils.getChildNodeText(Voice, "name"));
			}
		}

		private void Speak(string Client, XmlNode Request, string VoiceName)
		{
			StopSpeech();
			string Text = VoiceCommon.RemoveAllUniversalPrefixes(XMLUtils.getChildNodeText(Request, "text"));
			string Output = XMLUtils.getChildNodeText(Request, "output");
			Server.MessageToClient(Client, VoiceCommon.VP_StatusChange, VoiceCommon.VP_STATUS_PLAY, "");
			if (XMLUtils.getChildNodeText(Request, "scan") == "1")
			{
				string[] Words = Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				for (uint i = 0; i < Words.Length; i++)
				{
					Server.MessageToClient(Client, VoiceCommon.VP_PositionChange, i, "");
				}
			}
			// espeak-ng takes pitch 0-99, speed 80-270 words a minute here (175 at the middle) and
			// amplitude 0-200.
			Process Speaking = new Process();
			Speaking.StartInfo = new ProcessStartInfo("espeak-ng", string.Format("--stdin -v {0} -p {1} -s {2} -a {3} -w \"{4}\"",
				VoiceName, Pitch * 99 / 100, 80 + Speed * 19 / 10, Volume * 2, Output == "" ? "/dev/null" : Output));
			Speaking.StartInfo.UseShellExecute = false;
			Speaking.StartInfo.RedirectStandardInput = true;
			Speaking.EnableRaisingEvents = true;
			Speaking.Exited += (sender, e) => Thread.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
			{
				if (Speech == Speaking)
				{
					Speech = null;
					Server.MessageToClient(Client, VoiceCommon.VP_StatusChange, VoiceCommon.VP_STATUS_STOP, "");
				}
			}));
			Speech = Speaking;
			Speaking.Start();
			Speaking.StandardInput.Write(Text);
			Speaking.StandardInput.Close();
		}

		private void StopSpeech()
		{
			Process Speaking = Speech;
			Speech = null;
			if (Speaking != null && !Speaking.HasExited)
			{
				Speaking.Kill();
			}
		}
	}
}
