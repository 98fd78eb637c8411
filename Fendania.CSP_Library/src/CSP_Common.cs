/*
 * Holds shared definitions for the client and event code: callback signatures, error codes,
 * reserved WParam message codes and the helpers that name queues. A process's reply queue is its
 * GUID's successor, and GetNextGUID and GetPrevGUID convert between the two.
 */
using System;


namespace Fendania.CSP_Library
{
	public class CSP_Common
	{
		public delegate void CSP_ErrorEvent(CSP_Error error);
		public delegate void CSP_LogEvent(string line);
		public delegate void CSP_MessageEvent(string GUID, UInt32 Param1, UInt32 Param2, string Param3);

		public enum CSP_Error
		{
			ServerNotRunning,
			ServerNotResponding,
			Timeout,
			QueueFull,
			SyntaxError
		}

		public const UInt32 CSP_SERVER_ADDCLIENT = 0x10000000;
		public const UInt32 CSP_SERVER_REMOVECLIENT = 0x20000000;
		public const UInt32 CSP_SERVER_FULLPATH = 0x30000000;
		public const UInt32 CSP_SERVER_INITMESSAGE = 0x40000000;





		public static string GUIDToString(Guid guid)
		{
			// The "B" format gives the braced, hyphenated form, upper-cased so that names built on
			// both sides match exactly.
			return guid.ToString("B").ToUpper();
		}

		public static Guid GetPrevGUID(Guid guid)
		{
			byte[] bytes = guid.ToByteArray();
			int index = 0;
			// Decrements the first four bytes with borrow; ToByteArray gives them in little-endian
			// order, so {00000100-...} becomes {000000FF-...}.
			while (index < 4)
			{
				if (bytes[index] == 0)
				{
					bytes[index] = 0xFF;
					index++;
				}
				else
				{
					bytes[index]--;
					break;
				}
			}
			return new Guid(bytes);
		}


		public static Guid GetNextGUID(Guid guid)
		{
			byte[] bytes = guid.ToByteArray();
			int index = 0;
			// Inverse of GetPrevGUID: only the first four-byte field changes, with carry, and
			// {FFFFFFFF-...} wraps to {00000000-...}.
			while (index < 4)
			{
				if (bytes[index] == 0xFF)
				{
					bytes[index] = 0;
					index++;
				}
				else
				{
					bytes[index]++;
					break;
				}
			}
			return new Guid(bytes);
		}

	}


}
