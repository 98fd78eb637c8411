// VoiceClient.cs: VoiceClient class, where the actions for the whole system happen
//

using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Threading;

using Fendania.CSP_Library;

using Fendania.CommonUtils;

using System.Xml;

using System.IO;

using System.Text.RegularExpressions;

namespace Fendania.AnaSpeech
{
	/// <summary>
	/// Client side of the speech server link: keeps the server's voice catalogue (ConfigXML), the
	/// current request parameters and the status/position the server reports, and raises the
	/// matching events.
	/// </summary>
	public class VoiceClient : IDisposable
	{

		private bool disposed;

		#region VC_ voice client event types

		/// <summary>
		/// Represents a method that will handle the change of status
		/// </summary>
		public delegate void VC_StatusChangeEvent(int Status);
		/// <summary>
		/// Represents a method that will handle the change of position
		/// </summary>
		public delegate void VC_PositionChangeEvent(uint Position);
		/// <summary>
		/// Represents a method that will handle an Info event
		/// </summary>
		public delegate void VC_ReceivedInfoEvent();
		/// <summary>
		/// Represents a method that will be executed when the progress is updated while making an audio file.
		/// </summary>
		/// <param name="Progress">Progress as a percentage from 0 (nothing processed) to 100 (all processed).</param>
		public delegate void VC_AudioFileProgressEvent(int Progress);

		#endregion

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		#region Private data

		public enum VC_AudioFileType { Wav, Mp3 }
		private VC_AudioFileType AudioFileType;

		public enum VC_ProgressPhase { CreateWav, EncodeMp3 }
		private VC_ProgressPhase ProgressPhase;
		private XmlDocument ConfigXML;

		private System.Windows.Threading.DispatcherTimer CheckProgressTimer;

		private string WavFileName;
		private long ExpectedWavSize;

		private int LastProgress;
		private int EncodingProgress;

		private int MP3BitRate;

		private bool ClientReady;

		CSP_Client Client;

		private const int STOP_SYNC_DELAY = 500;

		private const int WAITWAV_TIMEOUT = 2500;

		private VoiceParams Params;

		#endregion

		#region Public data

		public bool Automatic;

		public string DefaultLang;

		public string ClientName;
		
		public string ClientVersion;
				
		public string ServerFullPath;
		
		public bool EnableCallbacks;

		#endregion

		#region Events

		/// <summary>
		/// Status changed
		/// </summary>
		public event VC_StatusChangeEvent OnStatusChange;

		/// <summary>
		/// Position changed
		/// </summary>
		public event VC_PositionChangeEvent OnPositionChange;

		/// <summary>
		/// Client connected to AnaSpeech
		/// </summary>
		public event CSP_Client.CSP_ConnectEvent OnConnected;

		/// <summary>
		/// Informational event (non-CSP), usually used for debug.
		/// </summary>
		public event CSP_Common.CSP_LogEvent OnLog;

		/// <summary>
		/// Log line from the CSP client
		/// </summary>
		public event CSP_Common.CSP_LogEvent OnCSP_Log;

		/// <summary>
		/// Voices info received
		/// </summary>
		public event VoiceClient.VC_ReceivedInfoEvent OnReceivedInfo;

		/// <summary>
		/// Error received
		/// </summary>
		public event CSP_Common.CSP_ErrorEvent OnError;

		/// <summary>
		/// Progress making audio file
		/// </summary>
		public event VC_AudioFileProgressEvent OnAudioFileProgress;

		#endregion

		#region Private properties

		/// <summary>
		/// Returns the current status.
		/// </summary>
		private int _Status;

		/// <summary>
		/// Status from which the current status has been changed.
		/// </summary>
		private int _PrevStatus;

		/// <summary>
		/// Returns the current text position (a parameter of the Fendania radio button message when a word is being
		/// talked).
		/// </summary>
		private uint _Position;

		private bool _Aborted;

		private bool _Connected;

		#endregion

		#region Methods

		/// <summary>
		/// Constructor: initializes parameters.
		/// </summary>
		public VoiceClient()
		{
			
			DefaultLang = "";
			ClientName = "";
			ClientVersion = "";
			ServerFullPath = "";
			_Status = 0;
			_PrevStatus = _Status;
			_Position = 0;
			ClientReady = false;
			EnableCallbacks = true;

			ConfigXML = null;

			Params = new VoiceParams(DefaultLang);

			CheckProgressTimer = new DispatcherTimer();
			CheckProgressTimer.Interval = new TimeSpan(10000000);
			CheckProgressTimer.Tick += new EventHandler(CheckProgress);

			_Connected = false;

			Automatic = false;

			MP3BitRate = -1;

			Client = new CSP_Client();
			Client.ServerGUID = "{EE1BEF10-412F-11DE-8A39-0800200C9A66}";
			Client.OnReceivedMessage += new CSP_Common.CSP_MessageEvent(CSP_ClientReceivedMessage);
			Client.OnConnected += new CSP_Client.CSP_ConnectEvent(CSP_ClientConnected);
			Client.OnError += new CSP_Common.CSP_ErrorEvent(CSP_ClientError);
			Client.OnLog += new CSP_Common.CSP_LogEvent(CSP_ClientLog);
			Client.TimeOut = 60000;
			
		}

		/// <summary>
		/// Returns the current status. 0 is undefined, 1 is talking, and 2 is error.
		/// </summary>
		public int Status
		{
			get
			{
				return _Status;
			}
		}

		/// <summary>
		/// Returns the previous status. By default _PrevStatus = _Status.
		/// </summary>
		public int PrevStatus
		{
			get
			{
				return _PrevStatus;
			}
		}

		/// <summary>
		/// Returns the current text position.
		/// </summary>
		public uint Position
		{
			get
			{
				return _Position;
			}
		}

		/// <summary>
		/// Returns if an audio file creation process has been aborted by Abort().
		/// </summary>
		public bool Aborted
		{
			get
			{
				return _Aborted;
			}
		}

		/// <summary>
		/// Returns TRUE if the communication with the VoicePanel is currently established.
		/// </summary>
		public bool Connected
		{
			get
			{
				return _Connected;
			}
		}

		#region AnaSpeech events

		private void CSP_ClientConnected()
		{
			if (!Connected)
			{
				Log("Connected");
				_Connected = true;
				// When a server path is known and differs from the one given to the CSP client,
				// the server is launched with this client's GUID as its argument and readiness
				// waits for its VP_ServerReady message; otherwise the server counts as ready now.
				if (ServerFullPath != "" && ServerFullPath != Client.ServerFullPath)
				{
					Log("Starting VoicePanel from " + ServerFullPath);

					System.Diagnostics.ProcessStartInfo ProcessInfo;
					ProcessInfo = new System.Diagnostics.ProcessStartInfo(ServerFullPath, Client.GUID);
					ProcessInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(ServerFullPath);
					ProcessInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;
					ProcessInfo.UseShellExecute = true;

					System.Diagnostics.Process.Start(ProcessInfo);
				}
				else
				{
					VoicePanelReady();
				}
			}
		}

		/// <summary>
		/// Param1 picks the message kind; message codes that are not listed here are ignored.
		/// </summary>
		private void CSP_ClientReceivedMessage(string GUID, uint Param1, uint Param2, string Param3)
		{
			switch (Param1)
			{
				case VoiceCommon.VP_QueryInfo:
				{
					ProcessInfo(Param3);
					break;
				}
				case VoiceCommon.VP_ServerReady:
				{
					VoicePanelReady();
					break;
				}
				case VoiceCommon.VP_StatusChange:
				{
					SetStatus((int)Param2);
					break;
				}
				case VoiceCommon.VP_PositionChange:
				{
					SetPosition(Param2);
					break;
				}
					// In the case of a say request we need to check if everything went OK.
				case VoiceCommon.VP_Command:
				{
					// A failed result for a say request turns the status to error (2).
					if (!VoiceXML.getVPResult(Param3))
					{
						SetStatus(2);
					}
					break;
				}
			}
		}

		private void CSP_ClientError(CSP_Common.CSP_Error Error)
		{
			Log("Client Error");
			if (OnError != null && EnableCallbacks)
			{
				OnError(Error);
			}
		}

		private void CSP_ClientLog(string Line)
		{
			if (OnCSP_Log != null && EnableCallbacks)
			{
				OnCSP_Log(Line);
			}
		}


		string GetVoicePanelInfo(string KeyName)
		{
			// A 64-bit process is sent to the 64-bit registry view by default, so the 32-bit view
			// is opened explicitly to read the same key a 32-bit process reads. A missing key or
			// value yields "".
			if (Environment.Is64BitProcess)
			{
				string _Result = string.Empty;
				Microsoft.Win32.RegistryKey _BaseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
				Microsoft.Win32.RegistryKey _LocalMachine = _BaseKey.OpenSubKey(@"SOFTWARE\Fendania\VoicePanel");
				if (_LocalMachine != null)
				{
					_Result = _LocalMachine.GetValue(KeyName, "").ToString();
					_LocalMachine.Dispose();
				}
				_BaseKey.Dispose();
				return _Result;
			}
			else
			{
				return (string)(Microsoft.Win32.Registry.GetValue(Microsoft.Win32.Registry.LocalMachine.ToString() + @"\SOFTWARE\Fendania\VoicePanel", KeyName, "")) ?? "";
			}
		}
		/// <summary>
		/// Creates a new random GUID for the CSP client.
		/// </summary>
		public void CreateRandomGUID()
		{
			// An empty string makes the CSP client pick a new random GUID.
			Client.GUID = "";
		}


		private void CheckDefaultLang()
		{
			if (DefaultLang == "")
			{
				DefaultLang = GetVoicePanelInfo("Locale");
			}
		}



		private void CheckClientName()
		{
		}

		private void CheckClientVersion()
		{
		}

		private void CheckServerFullPath()
		{
			if (ServerFullPath == "")
			{
				ServerFullPath = GetVoicePanelInfo("FullPath");
			}
		}


		private void CheckParams()
		{
			CheckDefaultLang();
			CheckClientName();
			CheckClientVersion();
			CheckServerFullPath();
		}

		/// <summary>
		/// Runs once. Registry defaults are filled in only for values the caller left empty, so
		/// settings made after the first call no longer reach the CSP client.
		/// </summary>
		private void PrepareClient()
		{
			if (!ClientReady)
			{
				Log("Preparing Client");
				CheckParams();
				Client.GUID = "";
				Client.ClientName = ClientName;
				Client.ClientVersion = ClientVersion;
				Client.ServerFullPath = ServerFullPath;
				Params.Locale = DefaultLang;
				ClientReady = true;
			}
		}

		private void Log(string Line)
		{
			log.Info (Line);

			if ((OnLog != null) && EnableCallbacks)
			{
				OnLog(Line);
			}
		}

		/// <summary>
		/// Ask the AnaSpeech radio button to connect with it.
		/// </summary>
		public void Connect()
		{
			PrepareClient();
			Log("Connecting");
			Client.Connect();
		}

		/// <summary>
		/// Ask the AnaSpeech radio button to disconnect from it.
		/// </summary>
		public void Disconnect()
		{
			Log("Disconnecting");
			Client.Disconnect();
			_Connected = false;
		}

		/// <summary>
		/// Forgets the last selected language and its index in the language list.
		/// </summary>
		public void ForgetLastLanguage()
		{
			Params.Language = "";
			Params.LangIndex = -1;
		}

		/// <summary>
		/// Clears all the parameters as the voice parameters and the text to speak.
		/// </summary>
		public void ResetVoiceParams()
		{
			Params.Clear();
		}

		/// <summary>
		/// VoicePanel (AnaSpeech radio button) is ready to accept messages: if Automatic is TRUE then issue queryvoices request.
		/// </summary>
		private void VoicePanelReady()
		{
			if (OnConnected != null && EnableCallbacks)
			{
				OnConnected();
			}
			if (Automatic)
			{
				// The voice query goes out automatically only while no catalogue has been received
				// yet.
				if (ConfigXML == null)
				{
					QueryVoices();
				}
			}
		}

		/// <summary>
		/// Ask the provider to return a list of available voices
		/// </summary>
		public void QueryVoices()
		{
			PrepareClient();
			Log("Queryvoices");
			Client.MessageToServer(VoiceCommon.VP_QueryInfo, 0, "");
		}

		/// <summary>
		/// Asks the VoicePanel to terminate.
		/// </summary>
		public void TerminateVoicePanel()
		{
			PrepareClient();
			Client.MessageToServer(VoiceCommon.VP_Terminate, 0, "");
		}

		/// <summary>
		/// Selects the name of the voice to use (i.e. for making or saying things).
		/// </summary>
		/// <param name="Voice">The name of the voice to use.</param>
		public void SetVoice(string Voice)
		{
			Log("SetVoice: " + Voice);
			Params.Voice = Voice;
		}

		/// <summary>
		/// Makes a talking with the current parameters.
		/// </summary>
		/// <param name="Text">The text to talk.</param>
		/// <param name="PlayInQueue">TRUE to talk it in queue mode.</param>
		public void Say(string Text, bool PlayInQueue = true)
		{
			Log("Say: \"" + Text + "\" (queue=" + (PlayInQueue ? 1 : 0) + ")");
			if (Text.Trim() != "" && Text != "\u0003")
			{
				// The status turns to talking before the request is sent, so pitch, speed and
				// volume changes made right after this call are forwarded to the server.
				SetStatus(VoiceCommon.VP_STATUS_PLAY);
				if (PlayInQueue)
				{
					Params.Command = VoiceCommon.VP_Cmd_Say_Queue;
				}
				else
				{
					Params.Command = VoiceCommon.VP_Cmd_Say;
				}
				Params.Text = Text;
				PrepareClient();
				Client.MessageToServer(VoiceCommon.VP_Command, 0, Params.AsXML);
			}
		}

		/// <summary>
		/// Makes a synchronous talking with the current parameters.
		/// </summary>
		/// <param name="Text">The text to talk.</param>
		public void SaySync(string Text)
		{
			if (Text != "")
			{
				if (GetCurrentVoiceName() != "")
				{
					StopSync();
					Say(Text);
					WaitUntilTalkEnd();
				}
			}
		}

		/// <summary>
		/// Stops the current talking.
		/// </summary>
		public void Stop()
		{
			Log("Stop");
			Params.Command = VoiceCommon.VP_Cmd_Stop;
			// ResetPrev makes no difference here, because SetStatus always records the current
			// status as the previous one.
			SetStatus(VoiceCommon.VP_STATUS_STOP, true);
			PrepareClient();
			Client.MessageToServer(VoiceCommon.VP_Command, 0, Params.AsXML);
		}

		/// <summary>
		/// Stops the current talking.
		/// </summary>
		public void StopSync()
		{
			if (IsTalking())
			{
				Stop();
				// Stop has already set the status to 0; pumping for STOP_SYNC_DELAY ms takes in what
				// the server sent before the stop, so it does not reach the next request.
				DateTime _End = DateTime.Now.AddMilliseconds(STOP_SYNC_DELAY);
				while (DateTime.Now < _End)
				{
					DoEvents();
				}
			}
		}

		/// <summary>
		/// Returns TRUE if the specified voice exists, FALSE otherwise.
		/// </summary>
		/// <param name="VoiceName">The name of the voice.</param>
		public bool VoiceExists(string VoiceName)
		{
			bool _Result = false;
			if (ConfigXML != null)
			{
				XmlNodeList _AliasNodeList = ConfigXML.SelectNodes("/VoiceMgr/voices/voice/alias");
				if (_AliasNodeList != null)
				{
					foreach (XmlNode _AliasNode in _AliasNodeList)
					{
						if (_AliasNode.InnerText == VoiceName)
						{
							_Result = true;
						}
					}
				}
			}

			return _Result;
		}

		private void ProcessInfo(string Info)
		{
			Log("Received QueryInfo");
			try
			{
				// Any failure drops the whole catalogue and is logged. OnReceivedInfo is not raised
				// then, because the exception skips that call.
				ConfigXML = XMLUtils.getXMLFromString(Info);
				if (ConfigXML != null)
				{
					// Select the first language by default
					SelectLanguageByIndex(0);
				}

				if ((OnReceivedInfo != null) && EnableCallbacks)
				{
					OnReceivedInfo();
				}
			}
			catch (Exception e)
			{
				Log("QueryInfo failed: " + e.Message);
				ConfigXML = null;
			}
		}

		#region Real events (not from the VoicePanel)

		/// <summary>
		/// Changes the status to the specified one, normally talking (1) when saying and undefined (0) when
		/// stopped talking.
		/// </summary>
		/// <param name="aStatus">Status to change.</param>
		/// <param name="ResetPrev">If TRUE, the previous status (_PrevStatus) will be reset to the current status.</param>
		void SetStatus(int aStatus, bool ResetPrev = false)
		{
			Log("Status Change: " + aStatus);
			// Repeating the current status changes nothing and raises no event. A real change
			// resets the word position to 0.
			if (aStatus != _Status)
			{
				if (ResetPrev)
				{
					_PrevStatus = _Status;
				}
				_PrevStatus = _Status;
				_Status = aStatus;
				_Position = 0;
				if (OnStatusChange != null && EnableCallbacks)
				{
					OnStatusChange(_Status);
				}
			}
		}

		/// <summary>
		/// Makes a position change
		/// </summary>
		/// <param name="aPosition">New position</param>
		void SetPosition(uint aPosition)
		{
			Log("Position Change (VP): "  + aPosition);
			_Position = aPosition;
			if (OnPositionChange != null && EnableCallbacks)
			{
				OnPositionChange(_Position);
			}
		}

		#endregion

		/// <summary>
		/// Returns the number of languages in the languages list.
		/// </summary>
		public int GetNumLanguages()
		{
			if (ConfigXML != null)
			{
				XmlNodeList _CountryNodes = ConfigXML.SelectNodes("/VoiceMgr/languages/language/country");
				if (_CountryNodes != null)
				{
					return _CountryNodes.Count;
				}
			}
			return 0;
		}

		/// <summary>
		/// Returns the name of the language at the specified index (0 to N-1).
		/// </summary>
		/// <param name="Index">Index of the language.</param>
		public string GetLanguageName(int Index)
		{
			if (ConfigXML != null)
			{
				XmlNodeList _CountryNodes = ConfigXML.SelectNodes("/VoiceMgr/languages/language/country");
				if (_CountryNodes != null && Index >= 0 && Index < _CountryNodes.Count)
				{
					return VoiceXML.getLanguageDescription(_CountryNodes[Index], Params.LocLang, Params.LocCountry);
				}
			}
			return "";
		}

		/// <summary>
		/// Returns the internal code of a language name.
		/// </summary>
		/// <param name="Language">The language name.</param>
		public string GetLanguageCode(string Language)
		{
			return VoiceXML.getLanguageCode(ConfigXML, Language);
		}

		/// <summary>
		/// Selects the current language given the language index (0 to N-1).
		/// </summary>
		/// <param name="Index">The language index.</param>
		private void SelectLanguageByIndex(int Index)
		{
			int _PrevLangIndex = Params.LangIndex;
			string _Code = "";
			if (ConfigXML != null)
			{
				// All 'country' and 'language' items on the 'language' array
				XmlNodeList _CountryNodes = ConfigXML.SelectNodes("/VoiceMgr/languages/language/country");
				if (_CountryNodes != null && Index >= 0 && Index < _CountryNodes.Count)
				{
					// A language code is "<language id>-<country id>", taken from the parent
					// language node and the country node.
					_Code = _CountryNodes[Index].ParentNode.Attributes["id"].Value + "-" +
						_CountryNodes[Index].Attributes["id"].Value;
				}
			}
			if (_Code != "")
			{
				Params.Language = _Code;
				Params.LangIndex = Index;
				// The first voice of a language is chosen only when the language index actually
				// changes, so a repeated selection keeps the chosen voice.
				if (_PrevLangIndex != Params.LangIndex)
				{
					if (GetNumVoices() > 0)
					{
						SelectVoiceByIndex(0);
					}
				}
			}
		}

		/// <summary>
		/// Selects the current language given the internal code.
		/// </summary>
		/// <param name="IntCode">The internal code of the language.</param>
		public void SelectLanguageByCode(string IntCode)
		{
			string _Lang;
			string _Country;
			string _LangCode;
			string _CountryCode;
			string _LangInt = Params.Language;
			// The code is split with XMLUtils.getLocaleValues, and the index k it finds counts
			// country nodes in document order, the same order that GetLanguageName uses.
			XMLUtils.getLocaleValues(IntCode, out _Lang, out _Country);
			XmlNode _CountryNode = VoiceXML.GetCountryNode(ConfigXML, _Lang, _Country);
			if (_CountryNode != null)
			{
				// All 'country' and 'language' items on the 'language' array
				XmlNodeList _CountryNodeList = XMLUtils.getNodeList(ConfigXML.FirstChild, @"/VoiceMgr/languages/language/country");
				if (_CountryNodeList != null)
				{
					bool _Found = false;
					int k = 0;
					while (!_Found && (k < _CountryNodeList.Count))
					{
						_LangCode = XMLUtils.getNodeAttribute(_CountryNodeList[k].ParentNode, "id");
						_CountryCode = XMLUtils.getNodeAttribute(_CountryNodeList[k], "id");
						if (_Lang == _LangCode && _Country == _CountryCode)
						{
							_Found = true;
							Params.Language = XMLUtils.getNodeAttribute(_CountryNode.ParentNode, "id") +
								"-" +
								XMLUtils.getNodeAttribute(_CountryNode, "id");
							Params.LangIndex = k;
							if (_LangInt != Params.Language)
							{
								if (GetNumVoices() > 0)
								{
									SelectVoiceByIndex(0);
								}
							}
						}
						else
						{
							k++;
						}
					}
				}
			}
		}

		/// <summary>
		/// Selects the current language given the language name.
		/// </summary>
		/// <param name="Name">The language name.</param>
		public void SelectLanguageByName(string Name)
		{
			XmlNodeList _CountryNodeList;
			string _Lang;
			bool _Found;
			int k;
			string _LangInt = Params.Language;
			if (ConfigXML != null)
			{
				if (Name != "")
				{
					// Only descriptions in the locale language are searched. LangIndex is the index
					// of the description's country among all countries, as GetLanguageName counts.
					_CountryNodeList = XMLUtils.getNodeList(ConfigXML.FirstChild,
						"/VoiceMgr/languages/language/country/description[@lang=\"" + Params.LocLang + "\"]");
					if (_CountryNodeList != null)
					{
						_Found = false;
						k = 0;
						while (!_Found && (k < _CountryNodeList.Count))
						{
							_Lang = XMLUtils.getNodeText(_CountryNodeList[k], XMLUtils.TextElems.OnlyValue);
							if (_Lang == Name)
							{
								_Found = true;
								Params.Language = XMLUtils.getNodeAttribute(_CountryNodeList[k].ParentNode.ParentNode, "id") + "-" +
									XMLUtils.getNodeAttribute(_CountryNodeList[k].ParentNode, "id");
								Params.LangIndex = ConfigXML.SelectNodes("/VoiceMgr/languages/language/country").Cast<XmlNode>()
									.ToList().IndexOf(_CountryNodeList[k].ParentNode);
								if (_LangInt != Params.Language)
								{
									if (GetNumVoices() > 0)
									{
										SelectVoiceByIndex(0);
									}
								}
							}
							else
							{
								k++;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the current selected language index in the list of languages.
		/// </summary>
		private int GetCurrentLanguageIndex()
		{
			return Params.LangIndex;
		}

		/// <summary>
		/// Returns the name of the current language
		/// </summary>
		public string GetCurrentLanguageName()
		{
			return Params.Language;
		}

		/// <summary>
		/// Returns the name of the current language in locale language
		/// </summary>
		public string GetCurrentLanguageNameInLocale()
		{
			return VoiceXML.getLanguageNameInLocale(ConfigXML, Params.LangLang, Params.LangCountry,
				Params.LocLang, Params.LocCountry);
		}

		/// <summary>
		/// Returns a test message appropriate to the current language.
		/// </summary>
		public string GetTestMessage()
		{
			return GetTestMessageByIndex(Params.LangIndex);
		}

		/// <summary>
		/// Returns a test message appropriate to the specified language ID, or "" if no test message is
		/// found.
		/// </summary>
		/// <param name="Index">The ID.</param>
		private string GetTestMessageByIndex(int Index)
		{
			XmlNodeList _CountryNodes;
			string _Result = "";
			if (ConfigXML != null)
			{
				// All 'country' and 'language' items on the 'language' array
				_CountryNodes = XMLUtils.getNodeList(ConfigXML.FirstChild, @"/VoiceMgr/languages/language/country");
				if (_CountryNodes != null && Index >= 0 && Index < _CountryNodes.Count)
				{
					_Result = XMLUtils.getChildNodeText(_CountryNodes[Index], "test_message", XMLUtils.TextElems.LocaleValue);
				}
			}
			return _Result;
		}

		/// <summary>
		/// Returns the number of voices of the current language.
		/// </summary>
		public int GetNumVoices()
		{
			XmlNode _CountryNode;
			XmlNodeList _VoiceNodeList;
			int _Result = 0;
			if (ConfigXML != null)
			{
				_CountryNode = VoiceXML.GetCountryNode(ConfigXML, Params.LangLang, Params.LangCountry);
				if (_CountryNode != null)
				{
					_VoiceNodeList = XMLUtils.getNodeList(_CountryNode, "./voices/voice");
					if (_VoiceNodeList != null)
					{
						_Result = _VoiceNodeList.Count;
					}
				}
			}
			return _Result;
		}

		/// <summary>
		/// Returns the name of the voice on the current language at the specified voice index (0 to N-1).
		/// </summary>
		/// <param name="Index">The voice index in the current language.</param>
		public string GetVoiceName(int Index)
		{
			string _Result = "";
			string _VoiceId;
			if (ConfigXML != null)
			{
				XmlNode _CountryNode = VoiceXML.GetCountryNode(ConfigXML, Params.LangLang, Params.LangCountry);
				if (_CountryNode != null)
				{
					XmlNodeList _VoiceNodeList = XMLUtils.getNodeList(_CountryNode, "./voices/voice");
					if (_VoiceNodeList != null && Index >= 0 && Index < _VoiceNodeList.Count)
					{
						_VoiceId = XMLUtils.getNodeAttribute(_VoiceNodeList[Index], "id");
						_CountryNode = VoiceXML.GetVoiceNodeByID(ConfigXML, _VoiceId);
						_Result = XMLUtils.getChildNodeText(_CountryNode, "alias", XMLUtils.TextElems.OnlyValue);
					}
				}
			}
			return _Result;
		}

		/// <summary>
		/// Selects the current voice given the index in the language (0 to N-1).
		/// </summary>
		/// <param name="Index">Voice index in the language (0 to N-1).</param>
		public void SelectVoiceByIndex(int Index)
		{
			string _VoiceName = GetVoiceName(Index);
			if (_VoiceName != "")
			{

				Params.Voice = _VoiceName;
				Params.VoiceIndex = Index;
			}
		}

		/// <summary>
		/// Selects the current voice given the voice name.
		/// </summary>
		/// <param name="Name">Voice name.</param>
		public void SelectVoiceByName(string Name)
		{
			XmlNode _CountryNode;
			XmlNodeList _VoiceNodeList;
			int k;
			bool _Found;
			string _VoiceID;
			string _VoiceName;
			if (Name != "")
			{
				if (ConfigXML != null)
				{
					_CountryNode = VoiceXML.GetCountryNode(ConfigXML, Params.LangLang, Params.LangCountry);
					if (_CountryNode != null)
					{
						_VoiceNodeList = XMLUtils.getNodeList(_CountryNode, "./voices/voice");
						_Found = false;
						k = 0;
						// _VoiceNodeList is not null-checked here, unlike in the other lookups.
						while (!_Found && (k < _VoiceNodeList.Count))
						{
							_VoiceID = XMLUtils.getNodeAttribute(_VoiceNodeList[k], "id");
							_CountryNode = VoiceXML.GetVoiceNodeByID(ConfigXML, _VoiceID);
							// Names are compared against the LocaleValue text of the alias,
							// whereas GetVoiceName reads the OnlyValue text.
							_VoiceName = XMLUtils.getChildNodeText(_CountryNode, "alias", XMLUtils.TextElems.LocaleValue);
							if (_VoiceName == Name)
							{
								_Found = true;
								Params.Voice = _VoiceName;
								Params.VoiceIndex = k;
							}
							else
							{
								k++;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets the index in the changing-voice list of the current voice.
		/// </summary>
		private int GetCurrentVoiceIndex()
		{
			return Params.VoiceIndex;
		}

		/// <summary>
		/// Gets the name of the current voice.
		/// </summary>
		public string GetCurrentVoiceName()
		{
			return Params.Voice;
		}

		/// <summary>
		/// Returns the gender of the current voice, "male"/"female"/"".
		/// </summary>
		public string GetGender()
		{
			string _Result = "";
			if (ConfigXML != null)
			{
				string _CurVoice = GetCurrentVoiceName();
				if (_CurVoice != "")
				{
					XmlNode _VoiceNode = VoiceXML.GetVoiceNodeByAlias(ConfigXML, _CurVoice, "", "", "", "");
					if (_VoiceNode != null)
					{
						_Result = XMLUtils.getChildNodeText(_VoiceNode, "gender", XMLUtils.TextElems.OnlyValue);
					}
				}
			}
			return _Result;
		}

		/// <summary>
		/// Returns the vendor of the current voice.
		/// </summary>
		public string GetVendor()
		{
			string _Result = "";
			if (ConfigXML != null)
			{
				string _CurVoice = GetCurrentVoiceName();
				if (_CurVoice != "")
				{
					XmlNode _VoiceNode = VoiceXML.GetVoiceNodeByAlias(ConfigXML, _CurVoice, "", "", "", "");
					if (_VoiceNode != null)
					{
						_Result = XMLUtils.getChildNodeText(_VoiceNode, "vendor", XMLUtils.TextElems.OnlyValue);
					}
				}
			}
			return _Result;
		}

		/// <summary>
		/// Returns TRUE if the sound system of the current voice is produced by Loquendo.
		/// </summary>
		public bool IsLoquendo()
		{
			bool _Result = false;
			if (ConfigXML != null)
			{
				string _CurVoice = GetCurrentVoiceName();
				if (_CurVoice != "")
				{
					XmlNode _VoiceNode = VoiceXML.GetVoiceNodeByAlias(ConfigXML, _CurVoice, "", "", "", "");
					if (_VoiceNode != null)
					{
						_Result = (XMLUtils.getChildNodeText(_VoiceNode, "vendor", XMLUtils.TextElems.OnlyValue).ToLower() ==
							"loquendo");
					}
				}
			}
			return _Result;
		}

		/// <summary>
		/// Returns TRUE if the current voice supports several languages.
		/// </summary>
		public bool IsMultiLanguage()
		{
			bool _Result = false;
			if (ConfigXML != null)
			{
				string _CurVoice = GetCurrentVoiceName();
				if (_CurVoice != "")
				{
					XmlNode _VoiceNode = VoiceXML.GetVoiceNodeByAlias(ConfigXML, _CurVoice, "", "", "", "");
					if (_VoiceNode != null)
					{
						_Result = (XMLUtils.getChildNodeText(_VoiceNode, "multilanguage", XMLUtils.TextElems.OnlyValue) == "1");
					}
				}
			}
			return _Result;
		}

		/// <summary>
		/// Returns TRUE if the current voice supports embedded emotions.
		/// </summary>
		public bool IsEmotional()
		{
			bool _Result = false;
			if (ConfigXML != null)
			{
				string _CurVoice = GetCurrentVoiceName();
				if (_CurVoice != "")
				{
					XmlNode _VoiceNode = VoiceXML.GetVoiceNodeByAlias(ConfigXML, _CurVoice, "", "", "", "");
					if (_VoiceNode != null)
					{
						_Result = (XMLUtils.getChildNodeText(_VoiceNode, "emotional", XMLUtils.TextElems.OnlyValue) == "1");
					}
				}
			}
			return _Result;
		}

		/// <summary>
		/// Returns the mother-tongue of the current voice.
		/// </summary>
		public string GetMotherTongue()
		{
			string _CurVoice;
			string _Result = "";
			if (ConfigXML != null)
			{
				_CurVoice = GetCurrentVoiceName();
				if (_CurVoice != "")
				{
					XmlNode _VoiceNode = VoiceXML.GetVoiceNodeByAlias(ConfigXML, _CurVoice, "", "", "", "");
					if (_VoiceNode != null)
					{
						_Result = XMLUtils.getChildNodeText(_VoiceNode, "mother_tongue", XMLUtils.TextElems.OnlyValue);
					}
				}
			}
			return _Result;
		}

		/// <summary>
		/// Activates or deactivates text-scanning: if scan is active, each time a new word is spoken the P_VOICEN parameter
		/// count of the radio button is changed.
		/// </summary>
		/// <param name="Flag">If TRUE, text-scanning will be activated</param>
		public void SetScan(bool Flag)
		{
			Params.Scan = Flag;
		}

		/// <summary>
		/// Get the status of the text-to-speech system: 0=undefined, 1=talking, 2=error.
		/// </summary>
		public int GetStatus()
		{
			return _Status;
		}

		/// <summary>
		/// Gets the position of the current text spoken: a number that begins at 0 - the number of words of the text - 1.
		/// </summary>
		public uint GetPosition()
		{
			return _Position;
		}

		/// <summary>
		/// Returns TRUE if the voice is talking.
		/// </summary>
		public bool IsTalking()
		{
			return (_Status == VoiceCommon.VP_STATUS_PLAY);
		}

		/// <summary>
		/// Waits until the talk has ended
		/// </summary>
		public void WaitUntilTalkEnd()
		{
			while (IsTalking())
			{
				DoEvents();
			}
		}

		/// <summary>
		/// Pumps the calling thread's Dispatcher for 10 ms, so that the CSP client's and the progress
		/// timers run.
		/// </summary>
		private void DoEvents()
		{
			DispatcherFrame _Frame = new DispatcherFrame();
			DispatcherTimer _Timer = new DispatcherTimer();
			_Timer.Interval = new TimeSpan(100000);
			_Timer.Tick += (sender, e) =>
			{
				_Timer.Stop();
				_Frame.Continue = false;
			};
			_Timer.Start();
			Dispatcher.PushFrame(_Frame);
		}

		/// <summary>
		/// Selects an audio output file for Speak commands.
		/// </summary>
		/// <param name="FileName">The name of the file.</param>
		public void SelectWaveOutput(string FileName)
		{
			Params.OutputFile = FileName;
		}

		/// <summary>
		/// Returns to the sound card after redirecting the output to files.
		/// </summary>
		public void DeselectWaveOutput()
		{
			Params.OutputFile = "";
		}

		private void AudioFileProgress(int Progress)
		{
			// Reports only values from 0 to 100 that exceed the last one reported, so the progress
			// a listener sees never goes backwards.
			if (OnAudioFileProgress != null && Progress >= 0 && Progress <= 100 && Progress > LastProgress)
			{
				OnAudioFileProgress(Progress);
				LastProgress = Progress;
			}
		}

		private void WavProgress(int Progress)
		{
			switch (AudioFileType)
			{
				case VC_AudioFileType.Wav:
				{
					AudioFileProgress(Progress);
					break;
				}
				case VC_AudioFileType.Mp3:
				{
					// The first 3/5 of the progress is the wav creation.
					AudioFileProgress(Progress * 3 / 5);
					break;
				}
			}
		}

		private void CheckProgress(Object sender, EventArgs e)
		{
			long _WavSize;

			switch (ProgressPhase)
			{
				case VC_ProgressPhase.CreateWav:
				{
					if (File.Exists(WavFileName))
					{
						// The wav file's size so far, against the expected size.
						_WavSize = new FileInfo(WavFileName).Length;
						if (_WavSize > ExpectedWavSize)
						{
							ExpectedWavSize = _WavSize;
						}
						if (ExpectedWavSize > 0)
						{
							WavProgress((int)(_WavSize * 100 / ExpectedWavSize));
						}
					}
					break;
				}
				case VC_ProgressPhase.EncodeMp3:
				{
					Mp3Progress(EncodingProgress);
					break;
				}
			}
		}

		/// <summary>
		/// Creates a wave file with the given text. This is the main call when creating a new audio file.
		/// </summary>
		/// <param name="FileName">Name of the wave file (full path and extension).</param>
		/// <param name="Text">Text to speak to create the wave file.</param>
		void CreateWave_private(string FileName, string Text)
		{
			StopSync();
			SetStatus(VoiceCommon.VP_STATUS_PLAY);
			SelectWaveOutput(FileName);

			ProgressPhase = VC_ProgressPhase.CreateWav;
			WavFileName = FileName;
			// The expected size is an estimate of 3574 bytes per character of text, e.g. 100
			// characters are expected to give 357,400 bytes. It only grows if the file turns out
			// larger than that.
			ExpectedWavSize = Text.Length * 3574L;
			WavProgress(0);
			CheckProgressTimer.Start();

			Say(Text, false);
			WaitUntilTalkEnd();

			// An aborted run deletes any partial file; a finished run forces 100%.
			if (_Aborted)
			{
				if (File.Exists(FileName))
				{
					File.Delete(FileName);
				}
			}
			else
			{
				WavProgress(100);
			}
			DeselectWaveOutput();
		}

		/// <summary>
		/// Creates an audio file with the wave format and the given text. This is the main call when creating a new audio
		/// file.
		/// </summary>
		/// <param name="FileName">Name of the audio file (full path and extension).</param>
		/// <param name="Text">Text to speak to create the audio file.</param>
		public void CreateWave(string FileName, string Text)
		{
			_Aborted = false;
			AudioFileType = VC_AudioFileType.Wav;
			LastProgress = -1;
			if (Text != "")
			{
				// Callbacks stay off while the file is being made, so status and log events are
				// not raised then. AudioFileProgress does not check EnableCallbacks, so progress
				// is still reported.
				EnableCallbacks = false;
				CheckProgressTimer.Start();
				CreateWave_private(FileName, Text);
				CheckProgressTimer.Stop();
				EnableCallbacks = true;
			}
		}

		private void Mp3Progress(int Progress)
		{
			// Maps encoding progress 0-100 onto 60-100, e.g. 50 gives 80.
			AudioFileProgress(Progress * 2 / 5 + 60);
		}

		/// <summary>
		/// Sets the MP3 bit rate.
		/// </summary>
		/// <param name="BitRate">Bit Rate, -1 == Default (VBR)</param>
		public void SetMP3BitRate(int BitRate)
		{
			MP3BitRate = BitRate;
		}

		/// <summary>
		/// Encodes the wave file into the MP3 file with LAME, at MP3BitRate, following LAME's progress in
		/// EncodingProgress while the Dispatcher is pumped; Abort stops the encoder.
		/// </summary>
		private void EncodeMP3(string WaveName, string FileName)
		{
			System.Diagnostics.Process _Lame = new System.Diagnostics.Process();
			_Lame.StartInfo = new System.Diagnostics.ProcessStartInfo("lame",
				(MP3BitRate < 0 ? "-V 2" : "-b " + MP3BitRate) + " \"" + WaveName + "\" \"" + FileName + "\"");
			_Lame.StartInfo.UseShellExecute = false;
			_Lame.StartInfo.RedirectStandardError = true;
			// LAME prints its progress on standard error as "(NN%)".
			_Lame.ErrorDataReceived += (sender, e) =>
			{
				foreach (Match _Match in Regex.Matches(e.Data ?? "", @"\(\s*(\d+)%\)"))
				{
					EncodingProgress = int.Parse(_Match.Groups[1].Value);
				}
			};
			_Lame.Start();
			_Lame.BeginErrorReadLine();
			while (!_Lame.HasExited)
			{
				if (_Aborted)
				{
					_Lame.Kill();
					_Lame.WaitForExit();
				}
				DoEvents();
			}
		}

		/// <summary>
		/// Creates an audio file with the mp3 format and the given text. This is the main call when creating a new audio
		/// file.
		/// </summary>
		/// <param name="FileName">Name of the audio file (full path and extension).</param>
		/// <param name="Text">Text to speak to create the audio file.</param>
		public void CreateMP3(string FileName, string Text)
		{
			string _WaveName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".wav");
			_Aborted = false;
			AudioFileType = VC_AudioFileType.Mp3;
			LastProgress = -1;
			if (Text != "")
			{
				EnableCallbacks = false;
				// The wav is made in a temporary file, deleted once it is encoded.
				CreateWave_private(_WaveName, Text);
				if (!_Aborted)
				{
					if (File.Exists(_WaveName))
					{
						EncodingProgress = 0;
						Mp3Progress(0);
						ProgressPhase = VC_ProgressPhase.EncodeMp3;
						EncodeMP3(_WaveName, FileName);
						if (_Aborted)
						{
							if (File.Exists(FileName))
							{
								File.Delete(FileName);
							}
						}
						else
						{
							Mp3Progress(100);
						}
					}
				}
				if (File.Exists(_WaveName))
				{
					File.Delete(_WaveName);
				}
				CheckProgressTimer.Stop();
				EnableCallbacks = true;
			}
		}

		/// <summary>
		/// Sets the Abort flag to 1, which causes an Speak command to stop after the current word is finished. Used by
		/// CreateWave and CreateMp3.
		/// </summary>
		public void Abort()
		{
			Log("Abort");
			Stop();
			// The flag is set after Stop has returned, so file creation sees it only when it next
			// checks.
			_Aborted = true;
		}

		/// <summary>
		/// Returns TRUE if text-scanning is activated, i. e., if the P_VOICEN parameter count is changed each time a new word
		/// is spoken.
		/// </summary>
		public bool GetScan()
		{
			return Params.Scan;
		}

		/// <summary>
		/// Gets the volume for the current talking.
		/// </summary>
		public int GetVolume()
		{
			return Params.Volume;
		}

		/// <summary>
		/// Gets the speed for the current talking.
		/// </summary>
		public int GetSpeed()
		{
			return Params.Speed;
		}

		/// <summary>
		/// Gets the pitch for the current talking.
		/// </summary>
		public int GetPitch()
		{
			return Params.Pitch;
		}

		/// <summary>
		/// Sets the pitch for the current talking.
		/// </summary>
		/// <param name="Pitch">The new pitch.</param>
		public void SetPitch(int Pitch)
		{
			Params.Pitch = Pitch;
			// Only during talking (status 1) is the change sent to the server; otherwise it is
			// just stored for the next request. The same holds for SetSpeed and SetVolume.
			if (Status == VoiceCommon.VP_STATUS_PLAY)
			{
				Params.Command = VoiceCommon.VP_Cmd_Pitch;
				PrepareClient();
				Client.MessageToServer(VoiceCommon.VP_Command, 0, Params.AsXML);
			}
		}

		/// <summary>
		/// Sets the speed for the current talking.
		/// </summary>
		/// <param name="Speed">The new speed.</param>
		public void SetSpeed(int Speed)
		{
			Params.Speed = Speed;
			if (Status == VoiceCommon.VP_STATUS_PLAY)
			{
				Params.Command = VoiceCommon.VP_Cmd_Speed;
				PrepareClient();
				Client.MessageToServer(VoiceCommon.VP_Command, 0, Params.AsXML);
			}
		}

		/// <summary>
		/// Sets the volume for the current talking.
		/// </summary>
		/// <param name="Volume">The new volume.</param>
		public void SetVolume(int Volume)
		{
			Params.Volume = Volume;
			if (Status == VoiceCommon.VP_STATUS_PLAY)
			{
				Params.Command = VoiceCommon.VP_Cmd_Volume;
				PrepareClient();
				Client.MessageToServer(VoiceCommon.VP_Command, 0, Params.AsXML);
			}
		}

		/// <summary>
		/// Returns the minimum volume.
		/// </summary>
		public int GetMinVolume()
		{
			return VoiceParams.MIN_VOLUME;
		}

		/// <summary>
		/// Returns the minimum speed.
		/// </summary>
		public int GetMinSpeed()
		{
			return VoiceParams.MIN_SPEED;
		}

		/// <summary>
		/// Returns the minimum pitch.
		/// </summary>
		public int GetMinPitch()
		{
			return VoiceParams.MIN_PITCH;
		}

		/// <summary>
		/// Returns the maximum volume.
		/// </summary>
		public int GetMaxVolume()
		{
			return VoiceParams.MAX_VOLUME;
		}

		/// <summary>
		/// Returns the maximum speed.
		/// </summary>
		public int GetMaxSpeed()
		{
			return VoiceParams.MAX_SPEED;
		}

		/// <summary>
		/// Returns the maximum pitch.
		/// </summary>
		public int GetMaxPitch()
		{
			return VoiceParams.MAX_PITCH;
		}

		/// <summary>
		/// Returns the default volume.
		/// </summary>
		public int GetDefaultVolume()
		{
			return VoiceParams.DEFAULT_VOLUME;
		}

		/// <summary>
		/// Returns the default speed.
		/// </summary>
		public int GetDefaultSpeed()
		{
			return VoiceParams.DEFAULT_SPEED;
		}

		/// <summary>
		/// Returns the default pitch.
		/// </summary>
		public int GetDefaultPitch()
		{
			return VoiceParams.DEFAULT_PITCH;
		}

		/// <summary>
		/// Returns the emotion prefix, a string needed for the prefix of the text to indicate an emotion.
		/// </summary>
		public string GetEmotionPrefix()
		{
			return VoiceCommon.UniversalEmotionPrefix;
		}

		/// <summary>
		/// Returns an array filled with the name of the languages.
		/// </summary>
		public string[] GetLanguageNames()
		{
			int _NumLanguages;
			List<string> _Languages = new List<string>();
			_NumLanguages = GetNumLanguages();
			for (int k = 0; k < _NumLanguages; k++)
			{
				_Languages.Add(GetLanguageName(k));
			}
			return _Languages.ToArray();
		}

		/// <summary>
		/// Returns an array filled with the internal language codes
		/// </summary>
		public string[] GetLanguageCodes()
		{
			int _NumLanguages;
			List<string> _Languages = new List<string>();
			_NumLanguages = GetNumLanguages();
			for (int k = 0; k < _NumLanguages; k++)
			{
				_Languages.Add(GetLanguageCode(GetLanguageName(k)));
			}
			return _Languages.ToArray();
		}

		/// <summary>
		/// Returns an array filled with the name of the voices
		/// </summary>
		public string[] GetVoiceNames()
		{
			int _NumVoices;
			List<string> _Voices = new List<string>();
			string _Code = GetCurrentLanguageName();
			// Re-selects the current language by code to refresh LangIndex first. If the language
			// changes in that step, the first voice is selected.
			SelectLanguageByCode(_Code);
			_NumVoices = GetNumVoices();
			for (int k = 0; k < _NumVoices; k++)
			{
				_Voices.Add(GetVoiceName(k));
			}
			return _Voices.ToArray();
		}

		/// <summary>
		/// Returns the index of the first voice whose name contains the given text, or -1 if there is none.
		/// </summary>
		public int GetVoiceIndex(string partialName)
		{
			int k = 0;
			bool Found = false;
			var _Voices = GetVoiceNames().ToList();
			while (!Found && k < _Voices.Count)
			{
				// Case-insensitive substring match; an empty partialName matches the first voice.
				if (_Voices[k].ToLower().Contains(partialName.ToLower()))
				{
					Found = true;
				}
				else
				{
					k++;
				}
			}
			if (!Found)
			{
				return -1;
			}
			return k;
		}

		/// <summary>
		/// Releases the CSP client.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// Only the CSP client is released; the progress timer is not stopped here.
				if (disposing && Client != null)
				{
					_Connected = false;
					Client.Dispose();
				}
				disposed = true;
			}
		}
		#endregion
	}
	#endregion

}
