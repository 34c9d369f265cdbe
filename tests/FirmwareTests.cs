/*
 * xUnit tests for Firmware built from Intel HEX text: loading through a temporary file, rejecting
 * a bad checksum, saving and reopening, the dump layout and Compare over page ranges. Open is
 * internal so AYUCRTests can load the same sample.
 */
using System;
using System.IO;
using Xunit;

namespace Bootloader
{
	public class FirmwareTests
	{
		// Page 1 holds "V2.1" and "AYUCR" as RETLW tables, page 2 four bytes, and page 0 one byte
		// at its last address.
		public const string SAMPLE =
			":16004000563432342E343134003441345934553443345234003403\n" +
			":040080000130FF004C\n" +
			":01003F002A96\n" +
			":00000001FF\n";

		internal static Firmware Open(string text)
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, text);
			Firmware firmware = new Firmware();
			firmware.Read(file);
			File.Delete(file);
			return firmware;
		}

		[Fact]
		public void OpenGivesPagesModelAndVersion()
		{
			Firmware firmware = Open(SAMPLE);

			Assert.Equal("V2.1", firmware.Version);
			Assert.Equal("AYUCR", firmware.Model);
			// A page is 128 hex characters, two per byte, with absent bytes as spaces, so 126
			// spaces followed by 2A puts the single byte last.
			Assert.Equal("".PadRight(126) + "2A", firmware.GetPage(0));
			// Characters 9 to 52 are the first record's data field: colon, count, address and type
			// take 9 characters, and 0x16 bytes take 44.
			Assert.Equal(SAMPLE.Substring(9, 44).PadRight(128), firmware.GetPage(1));
			Assert.Equal("0130FF00".PadRight(128), firmware.GetPage(2));
			Assert.Null(firmware.GetPage(3));
		}

		[Fact]
		public void OpenRefusesBadChecksum()
		{
			// Only the second record's checksum byte changes, from 4C to 4D.
			ApplicationException error = Assert.Throws<ApplicationException>(() => Open(SAMPLE.Replace("FF004C", "FF004D")));
			Assert.Equal("Bad checksum in file", error.Message);
		}

		[Fact]
		public void SaveThenOpenGivesSamePages()
		{
			Firmware firmware = Open(SAMPLE);
			string file = Path.GetTempFileName();
			firmware.Write(file);
			Firmware reopened = new Firmware();
			reopened.Read(file);
			File.Delete(file);

			Assert.True(firmware.Compare(reopened, 0, AYUCR.MAXADDR));
			Assert.Equal(firmware.Dump(), reopened.Dump());
		}

		[Fact]
		public void DumpShowsEightBytesARow()
		{
			string[] rows = Open(SAMPLE).Dump().Split('\n');

			// Three pages of 8 rows with 8 bytes each give 24 rows, and Split yields one element
			// more.
			Assert.Equal(3 * 8 + 1, rows.Length);
			// Absent bytes are blank in the hex columns and dots in the character column.
			Assert.Equal("0038 " + "".PadRight(7 * 3) + "2A   .......*", rows[7]);
			Assert.Equal("0040 56 34 32 34 2E 34 31 34   V424.414", rows[8]);
			Assert.Equal("0080 01 30 FF 00 " + "".PadRight(4 * 3) + "  .0\u00FF.....", rows[16]);
		}

		[Fact]
		public void CompareFindsDifferentPage()
		{
			Firmware firmware = Open(SAMPLE);
			Firmware other = Open(SAMPLE);
			other.ClearPage(2);

			// The range 0 to 1 leaves out page 2, the only page that was cleared.
			Assert.True(firmware.Compare(other, 0, 1));
			Assert.False(firmware.Compare(other, 0, AYUCR.MAXADDR));
		}
	}
}
