/*
 * Shared constants for the voice panel protocol: window message ids, status values and the command
 * words. It also provides helpers for the inline tags that can be embedded in text to speak.
 * GetUniversalPrefix builds one tag string, and RemoveAllUniversalPrefixes uses it to strip every
 * known tag, with its value, out of a string.
 */
using System;

namespace Fendania.AnaSpeech
{
    public class VoiceCommon
    {
        // Voice Panel Window Messages
        public const uint VP_QueryInfo = 14593025;
        public const uint VP_Command = 14593026;
        public const uint VP_StatusChange = 14593027;
        public const uint VP_PositionChange = 14593028;
        public const uint VP_Terminate = 14593029;
        public const uint VP_ServerReady = 14593030;

        // Voice Panel status values
        public const int VP_STATUS_STOP = 0;
        public const int VP_STATUS_PLAY = 1;
        public const int VP_STATUS_STOLEN = 2;

        // Voice Panel Named Pipe Commands
        public const string VP_Cmd_Connect = "connect";
        public const string VP_Cmd_QueryInfo = "queryinfo";
        public const string VP_Cmd_Disconnect = "disconnect";
        public const string VP_Cmd_Say = "say";
        public const string VP_Cmd_Say_Queue = "say_queue";
        public const string VP_Cmd_Stop = "stop";
        public const string VP_Cmd_Volume = "volume";
        public const string VP_Cmd_Pitch = "pitch";
        public const string VP_Cmd_Speed = "speed";

        /// <summary>
        /// Same text that GetUniversalPrefix(UniversalPrefix.Emotion, true) returns.
        /// </summary>
        public const string UniversalEmotionPrefix = "@(EMOT)@=";

        public enum UniversalPrefix { Emotion, Language, Voice, Speed, Pitch, Volume, ScanON, ScanOFF }

        /// <summary>
        /// Returns the tag for id followed by "=" when Flag is true or "/" when false, e.g. Speed
        /// with true gives "@(SPEED)@="; an id outside the enum leaves the tag empty, so only the
        /// separator is returned.
        /// </summary>
        public static string GetUniversalPrefix(UniversalPrefix id, bool Flag)
        {
            string ret = "";
            switch (id)
            {
                case UniversalPrefix.Emotion:
                    ret = "@(EMOT)@";
                    break;
                case UniversalPrefix.Language:
                    ret = "@(LANG)@";
                    break;
                case UniversalPrefix.Voice:
                    ret = "@(VOICE)@";
                    break;
                case UniversalPrefix.Speed:
                    ret = "@(SPEED)@";
                    break;
                case UniversalPrefix.Pitch:
                    ret = "@(PITCH)@";
                    break;
                case UniversalPrefix.Volume:
                    ret = "@(VOLUME)@";
                    break;
                case UniversalPrefix.ScanON:
                    ret = "@(SCAN_ON)@";
                    break;
                case UniversalPrefix.ScanOFF:
                    ret = "@(SCAN_OFF)@";
                    break;
            }

            ret += (Flag ? "=" : "/");

            return ret;
        }

        /// <summary>
        /// Strips every tag in both its "/" and "=" forms, together with the text after it up to
        /// and including the next space; a tag with no later space is cut to the end of the string.
        /// Example: "@(SPEED)@=5 hello" becomes "hello". source must not be null, since IndexOf is
        /// called on it.
        /// </summary>
        public static string RemoveAllUniversalPrefixes(string source)
        {
            int nStart, nEnd;

            foreach (UniversalPrefix pref in Enum.GetValues(typeof(UniversalPrefix)))
                foreach (bool Flag in new bool[] {false, true})
                    while ((nStart = source.IndexOf(GetUniversalPrefix(pref, Flag))) >= 0)
                    {
                        nEnd = source.IndexOf(" ", nStart);

                        // Including the space in the removed span keeps a single space, so "a
                        // @(VOICE)@=x b" becomes "a b".
                        if (nEnd < 0)
                            nEnd = source.Length;
                        else
                            nEnd++;

                        source = source.Substring(0, nStart) + source.Substring(nEnd);
                    }

            return source;
        }
    }
}
