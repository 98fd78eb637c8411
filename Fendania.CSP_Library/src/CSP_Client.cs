/*
 * Connects this process as a client to a server process over the shared-memory queues of
 * CSP_Events, and launches the server executable when it is not running. Initialize creates a
 * FirstInstance for this client's GUID. Only if that reports IsFirst does it open a receiver on
 * the GUID's successor and a sender into the queue at ServerGUID's successor. Connect and
 * MessageToServer both go through TestServer, which posts an ADDCLIENT request. The server's
 * FULLPATH message then marks the client connected, while feedback for ADDCLIENT ends the connect
 * wait and feedback for REMOVECLIENT ends the connection.
 */
using Fendania.CommonUtils;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static Fendania.CSP_Library.CSP_Common;
using static Fendania.CSP_Library.CSP_Events;

namespace Fendania.CSP_Library
{
	public class CSP_Client : IDisposable
	{

		public delegate void CSP_ConnectEvent();
		public delegate void CSP_DisconnectEvent();

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private bool disposed = false;

		private bool _Initialized;
		/// <summary>
		/// Copied from FirstInstance.IsFirst; only a master builds the receiver and sender and
		/// becomes Initialized.
		/// </summary>
		private bool _IsMaster;
		private bool _Connected;

		private Guid _GUID;
		private Guid _ServerGUID;
		private Guid _ReceiverGUID;
		private Guid _ServerReceiverGUID;

		public string ClientName;
		public string ClientVersion;
		public string ServerFullPath;
		/// <summary>
		/// Milliseconds between server checks while a restart is pending; StartTimer converts it to
		/// ticks.
		/// </summary>
		public uint TimeOut;
		public ProcessWindowStyle ShowWindowMode;

		private const uint Retry_FirstConnect = 0x00000001;
		private const uint Retry_ServerRestarted = 0x00000002;
		private const uint Retry_SecondConnect = 0x00000004;

		private FirstInstance Instance;
		/// <summary>
		/// Set while TestServer waits for the server to acknowledge ADDCLIENT; HandleFeedback or
		/// RaiseError clears it, which ends that wait loop.
		/// </summary>
		private volatile bool TryingToConnect;

		private CSP_EventReceiver EventReceiver;
		private CSP_EventSender EventSender;

		private DispatcherTimer TimeoutTimer;

		public event CSP_ConnectEvent OnConnected;
		public event CSP_DisconnectEvent OnDisconnected;
		public event CSP_LogEvent OnLog;
		public event CSP_ErrorEvent OnError;
		public event CSP_MessageEvent OnReceivedMessage;
		public event CSP_MessageEvent OnFeedbackMessage;


		public bool Initialized
		{
			get
			{
				return _Initialized;
			}
		}

		public bool IsMaster
		{
			get
			{
				return _IsMaster;
			}
		}

		public bool Connected
		{
			get
			{
				return _Connected;
			}
		}

		private void Log(string Line)
		{
			log.Info(Line);
			if (OnLog != null)
			{
				OnLog(Line);
			}
		}

		public string GUID
		{
			set
			{
				// An empty string draws a random GUID, and any other value must parse as a GUID or
				// the Guid constructor throws. Either way the receiver queue is named by the next
				// GUID, e.g. {00000001-...} gives {00000002-...}.
				if (value == "")
				{
					_GUID = Guid.NewGuid();
				}
				else
				{
					_GUID = new Guid(value);
				}
				_ReceiverGUID = GetNextGUID(_GUID);
			}
			get
			{
				return GUIDToString(_GUID);
			}
		}
		public string ServerGUID
		{
			set
			{
				_ServerGUID = new Guid(value);
				// The server's receiver listens on the GUID after ServerGUID, so the sender
				// targets that queue.
				_ServerReceiverGUID = GetNextGUID(_ServerGUID);
			}
			get
			{
				return GUIDToString(_ServerGUID);
			}
		}

		public CSP_Client()
		{
			_Initialized = false;
			_IsMaster = false;
			_Connected = false;
			_GUID = new Guid();
			_ServerGUID = new Guid();
			_ReceiverGUID = new Guid();
			_ServerReceiverGUID = new Guid();
			ClientName = "";
			ClientVersion = "";
			ServerFullPath = "";
			TimeOut = 1000;
			ShowWindowMode = ProcessWindowStyle.Minimized;
			Instance = null;
			TryingToConnect = false;
			EventReceiver = null;
			EventSender = null;
			OnLog = null;
			OnError = null;
			OnConnected = null;
			OnDisconnected = null;
			OnFeedbackMessage = null;
			OnReceivedMessage = null;
		}

		public void Initialize()
		{
			// A client without a GUID gets a random one here, which also sets _ReceiverGUID
			// through the setter.
			if (_GUID == Guid.Empty)
			{
				GUID = GUIDToString(System.Guid.NewGuid());
			}
			if (!Initialized)
			{
				if (Instance == null)
				{
					Instance = new FirstInstance(GUID);
					_IsMaster = Instance.IsFirst;
					Log("IsMaster = "+IsMaster.ToString());
				}
				// A non-master leaves _Initialized false, so every later TestServer call runs
				// Initialize again and returns false.
				if (IsMaster)
				{
					if (EventReceiver == null)
					{
						try
						{
							EventReceiver = new CSP_EventReceiver(_ReceiverGUID);
							EventReceiver.OnReceivedMessage += new CSP_ReceivedMessageEvent(HandleEvent);
						}
						catch
						{
							EventReceiver = null;
							log.Error("CSP_EventReceiver FAILED");
						}
						if (EventReceiver != null)
						{
							EventReceiver.StartEventListener();
							if (EventSender == null)
							{
								try
								{
									// This sender writes into the server's receiver queue and
									// stamps _ReceiverGUID as the reply address. The server's
									// echoes therefore arrive in EventReceiver, which routes them
									// back through HandleFeedback.
									EventSender = EventReceiver.SenderList.GetSenderSafe(_ServerReceiverGUID);
									EventSender.OnFeedbackMessage += new CSP_FeedbackMessageEvent(HandleFeedback);
								}
								catch
								{
									log.Error("EventReceiver.SenderList.GetSenderSafe FAILED");
									EventSender = null;
								}
							}
						}
					}
					_Initialized = true;
				}
			}
		}

		private bool TestServer()
		{
			bool Result = false;
			if (!Initialized ) Initialize();
			Log("TestServer Initialize OK");
			if (Initialized && !TryingToConnect)
			{
				// With the server alive, connecting is a single ADDCLIENT post carrying ClientName
				// and ClientVersion, and the result is whether the queue accepted it.
				if (FirstInstance.IsInstanceRunning(ServerGUID))
				{
					Log("FirstInstance.IsInstanceRunning TRUE");
					if (EventSender != null)
					{
						Log("Send Connect String");
						Log("Post message addclient");
						Result = EventSender.PostMessage(CSP_SERVER_ADDCLIENT, 0, GetConnectString());
					}
				}
				else
				{
					Log("FirstInstance.IsInstanceRunning FALSE");
					if (ServerFullPath != "")
					{
						// The ADDCLIENT request is written into the queue before the server is
						// launched, and the launch is skipped if the queue had no free slot.
						TryingToConnect = true;
						StartTimer();
						Log("Send Connect String");
						Log("Post Message addclient");
						Result = EventSender.PostMessage(CSP_SERVER_ADDCLIENT, 0, GetConnectString());
						Log("Restart server");
						if (Result) RestartServer();

						// Pumps incoming messages itself for up to 10 seconds, in 10 ms steps,
						// until HandleFeedback sees the ADDCLIENT echo or RaiseError clears
						// TryingToConnect. When the time runs out it simply returns.
						DateTime T = DateTime.Now;
						T = T.AddSeconds(10);
						while ((TryingToConnect) && (DateTime.Now < T))
						{
							EventReceiver.Idle();
							System.Threading.Tasks.Task.Delay(10).Wait();
						}
						Log("Sent");
					}
					else
					{
						Log("ERROR: Server not running - cannot restart");
						RaiseError(CSP_Error.ServerNotRunning);
					}
				}
			}
			return Result;
		}

		private void StartTimer()
		{
			if (TimeoutTimer==null)
			{
				TimeoutTimer = new DispatcherTimer();
				TimeoutTimer.Tick += new EventHandler(DoTimeout);
			}
			// One tick is 100 ns, so TimeOut milliseconds become TimeOut * 10,000 ticks; the
			// default 1000 gives a one-second interval.
			TimeoutTimer.Interval = new TimeSpan(10 * 1000 * TimeOut); //At 100 nSec units
			TimeoutTimer.Start();
		}
		private void StopTimer()
		{
			if (TimeoutTimer != null)
			{
				TimeoutTimer.Stop();
			}
		}
		private void DoTimeout(Object sender, EventArgs e)
		{
			Log("Testing instance "+ServerGUID);
			// Runs on every interval until StopTimer. A running server lets it tick again, while a
			// missing one ends the wait as a Timeout.
			if (!FirstInstance.IsInstanceRunning(ServerGUID))
			{
				RaiseError(CSP_Error.Timeout);
			}
		}

		private void RestartServer()
		{
			Log("Shell Execute = " + ServerFullPath);
			ProcessStartInfo startInfo = new ProcessStartInfo(ServerFullPath);
			// The server starts in its own folder, with ShowWindowMode (minimized by default) as
			// its window style.
			startInfo.WorkingDirectory = Path.GetDirectoryName(ServerFullPath);
			startInfo.WindowStyle = ShowWindowMode;
			startInfo.UseShellExecute = true;
			Process.Start(startInfo);
		}

		private void RaiseError(CSP_Error Error)
		{
			// Any error cancels a pending connect and drops the connected state before subscribers
			// hear of it.
			StopTimer();
			_Connected = false;
			TryingToConnect = false;
			switch (Error)
			{
				case CSP_Error.ServerNotRunning:
					Log("ERROR #0: Server not running");
				break;
				case CSP_Error.ServerNotResponding:
					Log("ERROR #1: Server not responding");
					break;
				case CSP_Error.Timeout:
					Log("ERROR #2: Timeout");
					break;
				case CSP_Error.QueueFull:
					Log("ERROR #3: Queue is full");
					break;
			}
			if (OnError != null)
			{
				OnError(Error);
			}
		}

		private void HandleEvent(Guid GUID, UInt32 WParam, UInt32 LParam, string Text)
		{
			if (WParam == CSP_SERVER_FULLPATH)
			{
				_Connected = true;
				if (Text.Length > 0)
				{
					// A leading byte-order mark U+FEFF is stripped so that ServerFullPath can
					// later be used to restart the server.
					if (Text[0] == '\uFEFF')
					{
						Text = Text.Substring(1);
					}
				}
				ServerFullPath = Text;
				Log("Received "+ ServerFullPath);
				if (OnConnected != null)
				{
					OnConnected();
				}
			}
			else
			{


				if (OnReceivedMessage != null)
				{
					// The GUID passed in is the sender's reply address, which is its own GUID plus
					// one, so GetPrevGUID recovers the sender's base GUID.
					OnReceivedMessage(CSP_Common.GUIDToString(CSP_Common.GetPrevGUID(GUID)), WParam, LParam, Text);
				}
			}
		}

		private void HandleFeedback(Guid GUID, UInt32 WParam, UInt32 LParam, string Text)
		{
			switch (WParam)
			{
				// The server echoed ADDCLIENT, so the connect wait ends; Connected itself is only
				// set by the FULLPATH message.
				case CSP_SERVER_ADDCLIENT:
					StopTimer();
					TryingToConnect = false;
					Log("TryingToConnect = false");
					break;
				case CSP_SERVER_REMOVECLIENT:
					// Connected clears only when the server echoes the REMOVECLIENT that
					// Disconnect posted.
					_Connected = false;
					if (OnDisconnected != null)
					{
						OnDisconnected();
					}
					break;
				default:
					if (OnFeedbackMessage != null)
					{
						OnFeedbackMessage(CSP_Common.GUIDToString(CSP_Common.GetPrevGUID(GUID)), WParam, LParam, Text);
					}
					break;
			}
		}

		private string GetConnectString()
		{
			return ClientName + "\r\n" + ClientVersion + "\r\n";
		}

		public void Connect()
		{
			TestServer();
		}

		public void Idle()
		{
			if (EventReceiver!= null)
			{
				EventReceiver.Idle();
			}
		}

		public void Disconnect()
		{
			if (EventSender != null)
			{
				EventSender.PostMessage(CSP_SERVER_REMOVECLIENT, 0, "");
			}
		}

		public void MessageToServer(UInt32 Param1, uint Param2, string Param3)
		{
			// Each send goes through TestServer, which posts ADDCLIENT again while the server
			// runs; the message itself is posted only when that returns true.
			if (TestServer())
			{
				Log("Sending "+ Param1.ToString() + "," + Param2.ToString()+ "," +Param3);
				// PostMessage returns false only when the server's queue has no free slot.
				if (!EventSender.PostMessage(Param1, Param2, Param3))
				{
					RaiseError(CSP_Error.QueueFull);
				}
			}
		}

		private void	ReleaseInstance()
		{
			if (Instance != null)
			{
				Instance.EndInstance();
				Instance = null;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Teardown order: stop the timer, ask the server to drop this client while the
					// sender still exists, dispose the receiver (stopping its thread and poll
					// timer), then release the FirstInstance.
					if (TimeoutTimer != null)
					{
						TimeoutTimer.Stop();
					}
					if (Connected)
					{
						Disconnect();
					}
					if (EventReceiver!= null)
					{
						EventReceiver.Dispose();
					}
					if (Initialized)
					{
						ReleaseInstance();
					}
				}

				disposed = true;
			}
		}
	}
}
