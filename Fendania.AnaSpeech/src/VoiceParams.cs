/*
 * Holds the settings of one voice request (command, output file, scan flag, pitch, speed, volume,
 * language, voice and text), and AsXML turns them into the request string through
 * VoiceXML.makeVPRequest. Setting Locale or Language also splits that code into its language and
 * country parts.
 */
using System;
using Fendania.CommonUtils;

namespace Fendania.AnaSpeech
{

	#region VoiceParams class

	public class VoiceParams
	{

		#region Constants

		public const int MIN_PITCH = 0;
		public const int DEFAULT_PITCH = 50;
		public const int MAX_PITCH = 100;

		public const int MIN_SPEED = 0;
		public const int DEFAULT_SPEED = 50;
		public const int MAX_SPEED = 100;

		public const int MIN_VOLUME = 0;
		public const int DEFAULT_VOLUME = 75;
		public const int MAX_VOLUME = 100;

		#endregion

		#region Private and public data

		private string _Locale;
		public string LocLang;
		public string LocCountry;

		public string Command;

		public string OutputFile;

		public bool Scan;

		private int _Pitch;
		private int _Speed;
		private int _Volume;

		public string LangLang;
		public string LangCountry;
		private string _Language;

		public int LangIndex;

		public string Voice;

		public int VoiceIndex;

		public string Text;

		#endregion

		#region Methods

		public VoiceParams(string Locale)
		{
			this.Locale = Locale;
			// Clear must run after Locale is set, since it copies Locale into Language.
			Clear();
		}

		public void Clear()
		{
			OutputFile = "";
			Scan = false;
			Pitch = DEFAULT_PITCH;
			Speed = DEFAULT_SPEED;
			Volume = DEFAULT_VOLUME;
			Language = Locale;
			Voice = "";
			Text = "";
			// A value of -1 means no language or voice has been selected yet.
			LangIndex = -1;
			VoiceIndex = -1;
		}

		#endregion

		#region Properties

		public string Locale
		{
			get
			{
				return _Locale;
			}
			set
			{
				_Locale = value;
				getLocaleValues(value, out LocLang, out LocCountry);
			}
		}

		public int Pitch
		{
			get
			{
				return _Pitch;
			}

			set
			{
				// Each of pitch, speed and volume goes through Common.Normalize with its own MIN
				// and MAX constants.
				_Pitch = Common.Normalize(value, MIN_PITCH, MAX_PITCH);
			}
		}

		public int Speed
		{
			get
			{
				return _Speed;
			}

			set
			{
				_Speed = Common.Normalize(value, MIN_SPEED, MAX_SPEED);
			}
		}

		public int Volume
		{
			get
			{
				return _Volume;
			}

			set
			{
				_Volume = Common.Normalize(value, MIN_VOLUME, MAX_VOLUME);
			}
		}

		public string Language
		{
			get
			{
				return _Language;
			}
			set
			{
				_Language = value;
				getLocaleValues(value, out LangLang, out LangCountry);
			}
		}

		private void getLocaleValues(string Locale, out string Language, out string Country)
		{
			// Locale must not be null. For "es-ES" this gives "es" and "ES", and for "es" it gives
			// "es" and "". The country is always read from positions 3 and 4, so the separator is
			// never checked.
			if (Locale.Length >= 2)
			{
				Language = Locale.Substring(0, 2);
			}
			else
			{
				Language = "";
			}
			if (Locale.Length >= 5)
			{
				Country = Locale.Substring(3, 2);
			}
			else
			{
				Country = "";
			}
		}

		#endregion

		#region Public methods

		public string AsXML
		{
			get
			{
				return VoiceXML.makeVPRequest(Command, OutputFile, Scan, Pitch, Speed, Volume, Language, Voice, Text);
			}
		}

		public string GetTextXML(string Text)
		{
			// The text is kept, so later AsXML reads include it.
			this.Text = Text;
			return AsXML;
		}

		#endregion
	}

	#endregion
}
