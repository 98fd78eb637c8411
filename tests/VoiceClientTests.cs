/*
 * Drives VoiceClient against the VoicePanel class and its catalogue file. It covers listing and
 * choosing languages and voices, speaking with status and word events, parameter clamping,
 * termination, disconnect, and WAV and MP3 output with progress and abort. Client methods are
 * called through ClientThread.Run while the panel serves on its own DispatcherThread; events and
 * progress values are gathered in lists and compared after Run returns. Dispose, called after each
 * test, disposes the client on its thread, ends that thread and then stops the panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Fendania.AnaSpeech;
using Fendania.CSP_Library;
using VoicePanelStandIn;
using Xunit;

/// <summary>
/// Each test runs a VoiceClient on a thread of its own against the VoicePanel stand-in, as the
/// example does, connected and with the catalogue received.
/// </summary>
public class VoiceClientTests : IDisposable
{
	private VoicePanel Panel;
	private readonly DispatcherThread ClientThread = new DispatcherThread();
	private VoiceClient Client;
	/// <summary>
	/// Filled by the client's handlers on ClientThread and read by the test once Run has returned.
	/// </summary>
	private readonly List<string> Events = new List<string>();

	private void Connect(string CatalogueFile = null)
	{
		Panel = new VoicePanel(CatalogueFile);
		Panel.Start();
		bool Received = false;
		Client = ClientThread.Run(() =>
		{
			VoiceClient NewClient = new VoiceClient();
			NewClient.Automatic = true;
			NewClient.DefaultLang = "en-US";
			NewClient.ClientName = "Tests";
			NewClient.OnReceivedInfo += () => Received = true;
			NewClient.OnStatusChange += Status => Events.Add("status " + Status);
			NewClient.OnPositionChange += Position => Events.Add("position " + Position);
			NewClient.OnError += Error => Events.Add("error " + Error);
			NewClient.Connect();
			return NewClient;
		});
		// Connect waits until the catalogue has arrived, so each test starts with the language and
		// voice lists filled.
		CspTests.WaitFor(() => Received);
	}

	public void Dispose()
	{
		ClientThread.Run(() => Client.Dispose());
		ClientThread.Dispose();
		Panel.Stop();
	}

	[Fact]
	public void CatalogueArrivesOnConnect()
	{
		Connect();
		ClientThread.Run(() =>
		{
			Assert.Equal(new[] { "English (United States)", "Italian (Italy)" }, Client.GetLanguageNames());
			Assert.Equal(new[] { "en-US", "it-IT" }, Client.GetLanguageCodes());
			Assert.Equal("English (United States)", Client.GetCurrentLanguageNameInLocale());
			Assert.Equal("This is a test of the English voice.", Client.GetTestMessage());
			Assert.Equal(new[] { "Anna", "Ben" }, Client.GetVoiceNames());
			Assert.Equal("Anna", Client.GetCurrentVoiceName());
			Assert.Equal("female", Client.GetGender());
			Assert.Equal("en-US", Client.GetMotherTongue());
			// Carla is found in the catalogue, yet GetVoiceIndex gives -1 for her because she is
			// Italian and the index runs over the current language's voices, Anna and Ben; "BE"
			// gives Ben at 1.
			Assert.True(Client.VoiceExists("Carla"));
			Assert.False(Client.VoiceExists("Zed"));
			Assert.Equal(1, Client.GetVoiceIndex("BE"));
			Assert.Equal(-1, Client.GetVoiceIndex("Carla"));
		});
	}

	[Fact]
	public void LanguageAndVoiceAreSelectedByIndexCodeAndName()
	{
		// English has no description in the locale's language, so the Italian one is the only match.
		XmlDocument Catalogue = new XmlDocument();
		Catalogue.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VoiceMgr.xml"));
		XmlNode English = Catalogue.SelectSingleNode("//country[@id='US']/description[@lang='en']");
		English.ParentNode.RemoveChild(English);
		string CatalogueFile = Path.GetTempFileName();
		Catalogue.Save(CatalogueFile);
		Connect(CatalogueFile);
		// The file can go right after Connect because the panel loads the catalogue in its
		// constructor.
		File.Delete(CatalogueFile);
		ClientThread.Run(() =>
		{
			Client.SelectVoiceByIndex(1);
			Assert.Equal("Ben", Client.GetCurrentVoiceName());
			// Choosing Italian by name also moves the voice to Carla and the test message to the
			// Italian one; choosing en-US by code moves the message back.
			Client.SelectLanguageByName("Italian (Italy)");
			Assert.Equal("it-IT", Client.GetCurrentLanguageName());
			Assert.Equal("Carla", Client.GetCurrentVoiceName());
			Assert.Equal("Questa è una prova della voce italiana.", Client.GetTestMessage());
			Client.SelectLanguageByCode("en-US");
			Assert.Equal("This is a test of the English voice.", Client.GetTestMessage());
			Client.SelectVoiceByName("Ben");
			Assert.True(Client.IsMultiLanguage());
		});
	}

	[Fact]
	public void SaySyncReportsStatusAndEachWord()
	{
		Connect();
		ClientThread.Run(() =>
		{
			Client.SetScan(true);
			Client.SaySync("@(SPEED)@=60 one two three");
		});
		// SaySync returns after the whole talk, so Events already holds the play status, one
		// position per word and the stop status. The panel strips the SPEED tag before counting
		// words, which leaves three positions.
		Assert.Equal(new[] { "status 1", "position 0", "position 1", "position 2", "status 0" }, Events);
	}

	[Fact]
	public void UnknownVoiceTurnsStatusToError()
	{
		Connect();
		ClientThread.Run(() =>
		{
			Client.SetVoice("Zed");
			Client.Say("hello");
		});
		// No voice matches Zed, so the panel marks its answer as an error and does not speak; the
		// status, which changes on ClientThread, is read through Run.
		CspTests.WaitFor(() => ClientThread.Run(() => Client.GetStatus()) == 2);
	}

	[Fact]
	public void PitchSpeedAndVolumeAreClampedAndSentWhileTalking()
	{
		Connect();
		ClientThread.Run(() =>
		{
			Client.SetPitch(150);
			Assert.Equal(100, Client.GetPitch());
			Client.Say("one two three four five six seven eight nine ten");
			Client.SetSpeed(-5);
			Client.SetVolume(30);
		});
		// SetPitch clamps at once; speed and volume changed during Say reach the panel as
		// commands.
		CspTests.WaitFor(() => Panel.Pitch == 100 && Panel.Speed == 0 && Panel.Volume == 30);
		ClientThread.Run(() => Client.WaitUntilTalkEnd());
		ClientThread.Run(() => Client.SetVolume(80));
		ClientThread.Run(() => Client.StopSync());
		// Volume stays 30, so neither SetVolume(80) after the talk nor the stop request changed
		// it.
		Assert.Equal(30, Panel.Volume);
	}

	[Fact]
	public void TerminatedVoicePanelIsNotRunning()
	{
		Connect();
		ClientThread.Run(() => Client.TerminateVoicePanel());
		// The terminate message makes the panel dispose its server, after which the server GUID no
		// longer counts as a running instance.
		CspTests.WaitFor(() => !FirstInstance.IsInstanceRunning(VoicePanel.ServerGUID));
		// This client now knows the server's path and would start it again; a new one does not.
		ClientThread.Run(() =>
		{
			VoiceClient Other = new VoiceClient();
			Other.DefaultLang = "en-US";
			Other.OnError += Error => Events.Add("error " + Error);
			Other.Connect();
			Other.Dispose();
		});
		// Events holds only Other's error; the first client added none.
		Assert.Equal(new[] { "error " + CSP_Common.CSP_Error.ServerNotRunning }, Events);
	}

	[Fact]
	public void DisconnectRemovesTheClient()
	{
		Connect();
		Assert.Single(Panel.Server.ClientList);
		ClientThread.Run(() => Client.Disconnect());
		// The panel's server lists the one client after connecting and none once the disconnect
		// has been handled.
		CspTests.WaitFor(() => Panel.Server.ClientList.Count == 0);
		Assert.False(Client.Connected);
	}

	/// <summary>
	/// 120 sentences of 39 characters joined by 119 spaces give 4799 characters, enough for MP3
	/// progress to pass values between 60 and 100.
	/// </summary>
	private static readonly string LongText = string.Join(" ", Enumerable.Repeat("The quick brown fox jumps over the lazy dog.", 120));

	/// <summary>
	/// Called inside Run, so the new list's handler is attached on the client's thread; the list is
	/// then handed out of Run for checking.
	/// </summary>
	private List<int> Progress()
	{
		List<int> Values = new List<int>();
		Client.OnAudioFileProgress += Values.Add;
		return Values;
	}

	[Fact]
	public void CreateWaveWritesAWaveFile()
	{
		Connect();
		string FileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
		List<int> Values = ClientThread.Run(() =>
		{
			List<int> Progressing = Progress();
			Client.CreateWave(FileName, "Hello wave file");
			return Progressing;
		});
		byte[] Data = File.ReadAllBytes(FileName);
		File.Delete(FileName);
		Assert.Equal("RIFF", Encoding.ASCII.GetString(Data, 0, 4));
		Assert.Equal("WAVE", Encoding.ASCII.GetString(Data, 8, 4));
		// Progress must rise strictly, with no repeated value, and end at 100.
		Assert.Equal(Values.OrderBy(Value => Value).Distinct(), Values);
		Assert.Equal(100, Values.Last());
	}

	[Fact]
	public void CreateMP3EncodesAtTheBitRateSet()
	{
		Connect();
		string FileName = Path.GetTempFileName();
		// A snapshot of the temp .wav files, compared at the end, so the MP3 path must leave no
		// extra WAV behind.
		string[] Waves = Directory.GetFiles(Path.GetTempPath(), "*.wav");
		List<int> Values = ClientThread.Run(() =>
		{
			List<int> Progressing = Progress();
			Client.SetMP3BitRate(64);
			Client.CreateMP3(FileName, LongText);
			return Progressing;
		});
		byte[] Data = File.ReadAllBytes(FileName);
		File.Delete(FileName);
		// The first frame header: MPEG-2 layer III (espeak-ng's 22.05 kHz), bit rate index 8, 64 kbit/s.
		Assert.Equal(0xFF, Data[0]);
		// The mask drops the protection bit of the header.
		Assert.Equal(0xF2, Data[1] & 0xFE);
		Assert.Equal(8, Data[2] >> 4);
		Assert.Equal(Values.OrderBy(Value => Value).Distinct(), Values);
		// A value strictly between 60 and 100 shows progress is reported during encoding, not only
		// at the end.
		Assert.Contains(Values, Value => Value > 60 && Value < 100);
		Assert.Equal(100, Values.Last());
		Assert.Equal(Waves, Directory.GetFiles(Path.GetTempPath(), "*.wav"));
	}

	[Fact]
	public void AbortWhileEncodingLeavesNoFile()
	{
		Connect();
		string FileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp3");
		string Next = Path.GetTempFileName();
		string[] Waves = Directory.GetFiles(Path.GetTempPath(), "*.wav");
		bool Aborting = true;
		List<int> Values = ClientThread.Run(() =>
		{
			Client.OnAudioFileProgress += Value =>
			{
				// Abort is called the first time progress reaches 60 while Aborting is set, so
				// CreateMP3 returns with Aborted true.
				if (Aborting && Value >= 60)
				{
					Client.Abort();
				}
			};
			Client.CreateMP3(FileName, LongText);
			Assert.True(Client.Aborted);
			// The stop must not end the next file made on the same client.
			Aborting = false;
			List<int> Progressing = Progress();
			Client.SetMP3BitRate(128);
			Client.CreateMP3(Next, "A second sentence, made after the abort.");
			return Progressing;
		});
		// The aborted MP3 is not on disk, while the second file has content and its progress ends
		// at 100.
		Assert.False(File.Exists(FileName));
		Assert.Equal(100, Values.Last());
		Assert.NotEqual(0, new FileInfo(Next).Length);
		File.Delete(Next);
		Assert.Equal(Waves, Directory.GetFiles(Path.GetTempPath(), "*.wav"));
	}
}
