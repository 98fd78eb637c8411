// The example: starts the VoicePanel stand-in, connects a VoiceClient to it, lists the catalogue,
// speaks the text and, when their paths are given, writes it as a WAV and an MP3 file.
//   mono Example.exe "text" [out.wav] [out.mp3]
using System;
using System.Windows.Threading;
using Fendania.AnaSpeech;
using MathEditorLocale.Localization;
using VoicePanelStandIn;

class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 1)
		{
			Console.WriteLine("usage: mono Example.exe \"text\" [out.wav] [out.mp3]");
			return 1;
		}
		VoicePanel Panel = new VoicePanel();
		Panel.Start();

		VoiceClient Client = new VoiceClient();
		Client.Automatic = true;
		Client.ClientName = "Example";
		Client.ClientVersion = "1.0";
		Client.DefaultLang = "en-US";
		DispatcherFrame Connecting = new DispatcherFrame();
		Client.OnReceivedInfo += () => Connecting.Continue = false;
		Client.OnError += Error => Console.WriteLine(Strings.Error + ": " + Error);
		Client.OnStatusChange += Status => Console.WriteLine("Status: " + Status);
		Client.OnPositionChange += Position => Console.WriteLine("Position: " + Position);
		Client.OnAudioFileProgress += Progress => Console.WriteLine("Progress: " + Progress + "%");
		Client.Connect();
		Dispatcher.PushFrame(Connecting);

		Console.WriteLine(Strings.CfgLanguage + ": " + string.Join(", ", Client.GetLanguageNames()) +
			" (" + Client.GetCurrentLanguageNameInLocale() + ")");
		Console.WriteLine(Strings.CfgVoice + ": " + string.Join(", ", Client.GetVoiceNames()) +
			" (" + Client.GetCurrentVoiceName() + ", " + Client.GetGender() + ")");
		Console.WriteLine(Strings.CfgSpeed + ": " + Client.GetSpeed());
		Client.SetScan(true);
		Client.SaySync(args[0]);

		if (args.Length > 1)
		{
			Client.CreateWave(args[1], args[0]);
			Console.WriteLine(Strings.Save + ": " + args[1]);
		}
		if (args.Length > 2)
		{
			Client.CreateMP3(args[2], args[0]);
			Console.WriteLine(Strings.Save + ": " + args[2]);
		}

		Client.Disconnect();
		Client.Dispose();
		Panel.Stop();
		return 0;
	}
}
