/*
 * Runs the CSP library inside one process. It covers extended message XML round trips and copies,
 * a server and a client exchanging messages, the event receiver under concurrent put and poll,
 * dropping of clients whose instance has ended, connect errors with no server, a second server
 * reaching the master, and shared memory with first-instance checks. Servers and clients are
 * created, used and disposed through Run on a DispatcherThread of their own, so what they queue on
 * that Dispatcher runs there while the test thread waits. Results that arrive later are awaited
 * with WaitFor, which VoiceClientTests also uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Fendania.CSP_Library;
using VoicePanelStandIn;
using Xunit;

public class CspTests
{
	/// <summary>
	/// Polls until Condition holds, at most five seconds.
	/// </summary>
	internal static void WaitFor(Func<bool> Condition)
	{
		Stopwatch Watch = Stopwatch.StartNew();
		while (!Condition() && Watch.ElapsedMilliseconds < 5000)
		{
			// Sleeping 10 ms between checks keeps the loop from spinning while the dispatcher or
			// listener threads do the work.
			Thread.Sleep(10);
		}
		// The condition is checked once more after the loop, so a timeout fails through
		// Assert.True instead of returning quietly.
		Assert.True(Condition());
	}

	[Fact]
	public void ExtendedMessageComesBackFromItsXML()
	{
		CSP_ExtendedMessage Sent = new CSP_ExtendedMessage();
		Sent.SenderName = "Editor";
		Sent.MessageType = 7;
		Sent.AddAttachment("Formula", "text", "x² + 1");
		Sent.AddAttachment("Raw", "bin", new MemoryStream(new byte[] { 1, 2, 3, 4, 5 }));
		// Received is filled only through the XML property, so sender name, type, GUID and both
		// the text and the binary attachment must survive that round trip.
		CSP_ExtendedMessage Received = new CSP_ExtendedMessage();
		Received.XML = Sent.XML;
		Assert.Equal("Editor", Received.SenderName);
		Assert.Equal(7, Received.MessageType);
		Assert.Equal(Sent.GUID, Received.GUID);
		// Looking up "FORMULA" for an attachment added as "Formula" passes only if names match
		// regardless of case.
		Assert.Equal("x² + 1", Received.GetAttachment("FORMULA").StoredString);
		byte[] Raw = new byte[5];
		// ReadArray(position, array, offset, count) copies the five stored bytes from the start of
		// the accessor into Raw.
		Received.GetAttachment("Raw").GetAccessor().ReadArray(0, Raw, 0, 5);
		Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, Raw);

		// A copy holds each attachment once, the last one too.
		CSP_ExtendedMessage Copy = new CSP_ExtendedMessage();
		Copy.Assign(Sent);
		Assert.Equal(Sent.XML, Copy.XML);
		Assert.Equal(2, Copy.AttachmentCount);
		// Index 0 gives the first attachment added, so lookup by position follows the order of
		// AddAttachment.
		Assert.Equal("x² + 1", Copy.GetAttachment(0).StoredString);
	}

	[Fact]
	public void ServerAndClientExchangeMessages()
	{
		// A new GUID on each run keeps this server from meeting a server of another test.
		string ServerGUID = CSP_Common.GUIDToString(Guid.NewGuid());
		// Seen is locked on every access because handlers add to it on both dispatcher threads
		// while the test thread reads it.
		List<string> Seen = new List<string>();
		using (DispatcherThread ServerThread = new DispatcherThread())
		using (DispatcherThread ClientThread = new DispatcherThread())
		{
			CSP_Server Server = ServerThread.Run(() =>
			{
				CSP_Server s = new CSP_Server();
				s.GUID = ServerGUID;
				// Notifications are stored as "<notify> <guid>", the form the later checks for
				// ClientConnected and ClientDisconnected look for.
				s.OnNotify += (Notify, GUID) => { lock (Seen) Seen.Add(Notify + " " + GUID); };
				s.OnServerReceivedMessage += (GUID, P1, P2, P3) => { lock (Seen) Seen.Add("server " + GUID + " " + P1 + " " + P2 + " " + P3); };
				Assert.True(s.Start());
				return s;
			});
			CSP_Client Client = ClientThread.Run(() =>
			{
				CSP_Client c = new CSP_Client();
				c.ServerGUID = ServerGUID;
				c.GUID = "";
				c.ClientName = "Editor";
				c.ClientVersion = "2.1";
				c.OnConnected += () => { lock (Seen) Seen.Add("connected"); };
				c.OnDisconnected += () => { lock (Seen) Seen.Add("disconnected"); };
				c.OnReceivedMessage += (GUID, P1, P2, P3) => { lock (Seen) Seen.Add("client " + GUID + " " + P1 + " " + P2 + " " + P3); };
				c.Connect();
				return c;
			});
			// Connected is polled so the test does not depend on whether the handshake has
			// finished when Connect returns.
			WaitFor(() => Client.Connected);
			// Both ends live in this process, so the server path the client learns is this
			// process's own executable.
			Assert.Equal(Process.GetCurrentProcess().MainModule.FileName, Client.ServerFullPath);
			Assert.Contains("ClientConnected " + Client.GUID, Seen);
			// The name and version the server holds are the ones the client set before Connect.
			CSP_ClientData Data = ServerThread.Run(() => Server.GetClientData(Client.GUID));
			Assert.Equal("Editor", Data.Name);
			Assert.Equal("2.1", Data.Version);

			ClientThread.Run(() => Client.MessageToServer(5, 6, "hello"));
			WaitFor(() => { lock (Seen) return Seen.Contains("server " + Client.GUID + " 5 6 hello"); });
			ServerThread.Run(() => Server.MessageToClient(Client.GUID, 7, 8, "back"));
			// Each side sees the other's GUID as sender: the server got the client's GUID with 5 6
			// hello, the client gets ServerGUID with 7 8 back.
			WaitFor(() => { lock (Seen) return Seen.Contains("client " + ServerGUID + " 7 8 back"); });
			// Only Max is compared: 100 for the server and for a known client, 0 for a GUID no
			// client holds.
			Assert.Equal(100, ServerThread.Run(() => Server.GetServerLoad()).Max);
			Assert.Equal(100, ServerThread.Run(() => Server.GetClientLoad(Client.GUID)).Max);
			Assert.Equal(0, ServerThread.Run(() => Server.GetClientLoad(CSP_Common.GUIDToString(Guid.NewGuid()))).Max);

			ClientThread.Run(() => Client.Disconnect());
			// The client's own event and the server's notify are awaited together, so both sides
			// have handled the disconnect.
			WaitFor(() => { lock (Seen) return Seen.Contains("disconnected") && Seen.Contains("ClientDisconnected " + Client.GUID); });
			Assert.Empty(Server.ClientList);

			// Client and server are disposed on their own threads before the using blocks end
			// those threads.
			ClientThread.Run(() => Client.Dispose());
			ServerThread.Run(() => Server.Dispose());
		}
	}

	[Fact]
	public void ReceiverHandsOverEveryMessageWhilePolledConcurrently()
	{
		// The listener thread puts messages while the poll calls Idle at the same time.
		CSP_Events.CSP_EventReceiver Receiver = new CSP_Events.CSP_EventReceiver(Guid.NewGuid());
		List<uint> Received = new List<uint>();
		Receiver.SenderList.GetSenderSafe(Guid.Empty).OnFeedbackMessage += (GUID, WParam, LParam, Text) => Received.Add(WParam);
		Thread Listener = new Thread(() =>
		{
			for (uint i = 1; i <= 20000; i++)
			{
				// The listener puts the next message only once the previous one has stopped
				// pending.
				while (Receiver.IsPending) { }
				Receiver.PutMessage(new CSP_Events.CSP_EventMessage { WParam = i, Feedback = true });
			}
		});
		Listener.Start();
		Stopwatch Watch = Stopwatch.StartNew();
		while (Received.Count < 20000 && Watch.ElapsedMilliseconds < 5000)
		{
			Receiver.Idle();
		}
		Listener.Join();
		Receiver.Dispose();
		// Received must be exactly 1 to 20000 in order, so any lost, doubled or reordered message
		// fails here.
		Assert.Equal(Enumerable.Range(1, 20000).Select(i => (uint)i), Received);
	}

	[Fact]
	public void DiedClientsAreDropped()
	{
		using (DispatcherThread ServerThread = new DispatcherThread())
		{
			string Alive = CSP_Common.GUIDToString(Guid.NewGuid());
			string Died = CSP_Common.GUIDToString(Guid.NewGuid());
			// DiedInstance ends before the check while AliveInstance is held until after it, so
			// exactly one of the two clients belongs to an instance that is gone.
			FirstInstance AliveInstance = new FirstInstance(Alive);
			FirstInstance DiedInstance = new FirstInstance(Died);
			DiedInstance.EndInstance();
			ServerThread.Run(() =>
			{
				CSP_Server Server = new CSP_Server();
				Server.GUID = CSP_Common.GUIDToString(Guid.NewGuid());
				Server.Start();
				Server.ClientList.Add(new CSP_ClientData(new Guid(Alive), "A\r\n1\r\n"));
				Server.ClientList.Add(new CSP_ClientData(new Guid(Died), "B\r\n1\r\n"));
				Server.CheckForDiedClients();
				// Only the client of the live instance is left in ClientList.
				Assert.Equal(new[] { Alive }, Server.ClientList.ConvertAll(c => c.GUID));
				Server.Dispose();
			});
			AliveInstance.EndInstance();
		}
	}

	[Fact]
	public void ClientWithoutServerOrPathReportsServerNotRunning()
	{
		using (DispatcherThread ClientThread = new DispatcherThread())
		{
			// Errors collects from all three clients; each Connect finds no server under that GUID
			// and adds ServerNotRunning, three in a row.
			List<CSP_Common.CSP_Error> Errors = new List<CSP_Common.CSP_Error>();
			ClientThread.Run(() =>
			{
				CSP_Client Client = new CSP_Client();
				Client.ServerGUID = CSP_Common.GUIDToString(Guid.NewGuid());
				Client.GUID = "";
				Client.OnError += Errors.Add;
				Client.Connect();
				// Clients that never set a GUID get one each, so each is a master of its own.
				CSP_Client[] Unset = { new CSP_Client(), new CSP_Client() };
				foreach (CSP_Client Other in Unset)
				{
					Other.ServerGUID = Client.ServerGUID;
					Other.OnError += Errors.Add;
					Other.Connect();
				}
				Assert.NotEqual(Unset[0].GUID, Unset[1].GUID);
				foreach (CSP_Client Other in Unset) Other.Dispose();
				Client.Dispose();
			});
			Assert.Equal(Enumerable.Repeat(CSP_Common.CSP_Error.ServerNotRunning, 3), Errors);
		}
	}

	[Fact]
	public void SecondServerReachesTheMaster()
	{
		string GUID = CSP_Common.GUIDToString(Guid.NewGuid());
		string Init = null;
		bool MasterFound = false;
		// Both servers use the same GUID, so the second Start meets the first server as master.
		using (DispatcherThread MasterThread = new DispatcherThread())
		using (DispatcherThread SecondThread = new DispatcherThread())
		{
			CSP_Server Master = MasterThread.Run(() =>
			{
				CSP_Server s = new CSP_Server();
				s.GUID = GUID;
				s.OnInitMessage += (Param, Text) => Init = Param + " " + Text;
				s.Start();
				return s;
			});
			CSP_Server Second = SecondThread.Run(() =>
			{
				CSP_Server s = new CSP_Server();
				s.GUID = GUID;
				s.OnMasterFound += () => MasterFound = true;
				Assert.False(s.Start());
				s.MessageToMaster(3, "open file.txt");
				return s;
			});
			// MasterFound is read without waiting because it is already set when Run has returned
			// from the second Start.
			Assert.True(MasterFound);
			// The master formats the forwarded parameter and text as "3 open file.txt"; it arrives
			// later, so it is awaited.
			WaitFor(() => Init == "3 open file.txt");
			SecondThread.Run(() => Second.Dispose());
			MasterThread.Run(() => Master.Dispose());
		}
	}

	[Fact]
	public void SharedMemoryAndFirstInstance()
	{
		string Name = CSP_Common.GUIDToString(Guid.NewGuid());
		using (SharedMemory Shared = new SharedMemory(Name, 256))
		{
			string Text;
			string[] Lines;
			// The name is new, so this SharedMemory is the first to open it.
			Assert.True(Shared.IsFirst);
			// The accented character checks that text beyond ASCII is stored and read back
			// unchanged.
			Shared.StoreString("héllo");
			Shared.ReadString(out Text);
			Assert.Equal("héllo", Text);
			Shared.StoreStrings(new[] { "a", "b", "c" });
			Shared.ReadStrings(out Lines);
			Assert.Equal(new[] { "a", "b", "c" }, Lines);
		}

		// The same name is now used as a FirstInstance key after the shared memory has been
		// disposed.
		FirstInstance First = new FirstInstance(Name);
		FirstInstance Second = new FirstInstance(Name);
		Assert.True(First.IsFirst);
		Assert.False(Second.IsFirst);
		Assert.True(FirstInstance.IsInstanceRunning(Name));
		// Ending the second holder leaves the instance running; only ending the first makes
		// IsInstanceRunning false.
		Second.EndInstance();
		Assert.True(FirstInstance.IsInstanceRunning(Name));
		First.EndInstance();
		Assert.False(FirstInstance.IsInstanceRunning(Name));
	}
}
