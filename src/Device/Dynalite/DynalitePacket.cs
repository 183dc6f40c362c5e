/*
 * Builds, checks and parses the fixed 8-byte frames used on the Dynalite link. Each frame is laid
 * out as cLogical, area, d0, opcode, d1, d2, cJoin and a checksum. The level, channel and fade
 * helpers convert in both directions between program values and those byte fields.
 */
using System;
using System.Linq;

namespace SOLNOTEC.Device.Dynalite
{
	public static class DynalitePacket
	{
		public const byte cLogical = 28;
		public const byte cDevice = 92;
		public const byte cDebug = 108;
		public const byte cJoin = 255;
		public const byte cReportLevel = 96;
		public const byte cRequestLevel = 97;
		public const byte cReportPreset = 98;
		public const byte cLinearPreset = 101;
		public const byte cRestorePreset = 103;
		public const byte cAllAreasOff = 104;
		public const byte cAllAreasOn = 105;
		public const byte cFadeToPreset = 107;
		public const byte cStopFade = 118;
		public const byte cStopFadeAll = 122;
		public const byte cSetLevel = 128;
		public const int cFadeStepMs = 20;
		public const int fadeMaxMs = 5100;
		public static byte[] packet(int area, int opcode, int d0, int d1, int d2)
		{
			byte[] result = new byte[] { cLogical, (byte)area, (byte)d0, (byte)opcode, (byte)d1, (byte)d2, cJoin, 0 };
			result[7] = checksum(result);
			return result;
		}
		public static byte[] setLevel(int area, int channel, int level, long fadeMs)
		{
			int index = channel - 1;
			// Channels are split into banks of four. Channel 6 gives index 5, opcode cSetLevel + 1
			// and bank byte 0, while channels 1..4 carry cJoin in the bank field. channel()
			// reverses this, because (255 + 1) % 256 maps that bank back to 0.
			return packet(area, cSetLevel + (index % 4), levelByte(level), channel <= 4 ? cJoin : (index / 4) - 1, fadeUnits(fadeMs));
		}
		public static byte[] requestLevel(int area, int channel) => packet(area, cRequestLevel, channel - 1, 0, 0);
		public static byte[] stopFade(int area, int channel) => packet(area, cStopFade, channel - 1, 0, 0);
		public static int channel(int opcode, int bank) => (((bank + 1) % 256) * 4) + (opcode - cSetLevel) + 1;
		public static bool isPreset(int opcode) => ((opcode >= 0) && (opcode <= 3)) || ((opcode >= 10) && (opcode <= 13));
		public static byte levelByte(int level)
		{
			int clamped = Math.Max(0, Math.Min(SOLNOTECDynalite.levelMax, level));
			// The byte scale is inverted: level 0 sends 255, level 255 sends 1, and level 128
			// sends 255 - round(127.498) = 128, which level() turns back into 128.
			return (byte)(cJoin - (int)Math.Round((double)clamped * (cJoin - 1) / cJoin));
		}
		public static int level(int levelByte)
		{
			int clamped = Math.Max(1, Math.Min(cJoin, levelByte));
			return (int)Math.Round((double)(cJoin - clamped) * cJoin / (cJoin - 1));
		}
		public static int fadeUnits(long ms)
		{
			if (ms <= 0)
				return 0;
			// Rounds to the nearest 20 ms step and caps at 255 steps: 1000 ms gives (1000 + 10) /
			// 20 = 50, and anything from 5090 ms up gives 255.
			return (int)Math.Min(cJoin, (ms + (cFadeStepMs / 2)) / cFadeStepMs);
		}
		public static byte checksum(byte[] p)
		{
			int sum = 0;
			for (int index = 0; index < 7; index++)
				sum += p[index];
			// Negating the sum of the first seven bytes makes all eight bytes together sum to 0
			// modulo 256.
			return (byte)-(sum % 256);
		}
		public static bool isValid(byte[] p) => (p != null) && (p.Length == 8) && (p[0] == cLogical) && (p[7] == checksum(p));
		public static string hex(byte[] p) => p == null ? string.Empty : string.Join(" ", p.Select((b) => $"{b:x2}"));
		public static byte[] bytes(string text)
		{
			// Every non-hex character, spaces included, is dropped first, so "1c 01" and "1c01"
			// parse the same; an empty or odd-length digit string returns null.
			string digits = new string((text ?? string.Empty).Where((c) => ((c >= '0') && (c <= '9')) || ((c >= 'a') && (c <= 'f')) || ((c >= 'A') && (c <= 'F'))).ToArray());
			if ((digits.Length == 0) || (digits.Length % 2 != 0))
				return null;
			try
			{
				byte[] result = new byte[digits.Length / 2];
				for (int index = 0; index < result.Length; index++)
					result[index] = Convert.ToByte(digits.Substring(index * 2, 2), 16);
				return result;
			}
			catch (FormatException)
			{
				return null;
			}
		}
	}
}
