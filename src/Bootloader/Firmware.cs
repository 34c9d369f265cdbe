/*
 * Holds a 64-page image as one hex string per page: 128 characters for 64 bytes, two spaces for
 * each byte never given, and null for a page without data. Read loads Intel HEX data records into
 * pages and then takes version and model text from page 1. Write turns the pages back into
 * records, one for each run of non-blank bytes. Dump renders a hex-and-character listing, and
 * Compare tests a page range. AYUCR fills and consumes the same strings page by page.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;

namespace Bootloader
{
	class Firmware
	{
		string[] pages;
		string version = "";
		string model = "";

		public Firmware()
		{
			pages = new string[AYUCR.MAXADDR + 1];
		}

		public string Version { get { return version; } }
		public string Model { get { return model; } }

		/// <summary>
		/// Adds the byte values of a hex string, so "0A0B" gives 21, and an odd trailing character
		/// is ignored.
		/// </summary>
		public int HexToSum(string data)
		{
			int sum = 0;
			for (int i = 0; i <= data.Length / 2 - 1; i++)
				sum += System.Convert.ToByte("0x" + data.Substring(i * 2, 2), 16);
			return sum;
		}

		public void SetPage(ushort page, string data)
		{
			pages[page] = data;
		}

		public string GetPage(ushort page)
		{
			return pages[page];
		}

		public void ClearPage(ushort page)
		{
			pages[page] = null;
		}

		public void Read(string filename)
		{
			using (StreamReader reader = new StreamReader(filename))
			{
				// The groups are byte count, address high, address low, record type, data and the
				// final checksum byte.
				Regex rex = new Regex(@"^:(\S\S)(\S\S)(\S\S)(\S\S)(\S*)(\S\S)", RegexOptions.IgnoreCase);
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					Match match = rex.Match(line);
					GroupCollection groups = match.Groups;

					byte len = Convert.ToByte("0x" + groups[1], 16);
					byte addh = Convert.ToByte("0x" + groups[2], 16);
					byte addl = Convert.ToByte("0x" + groups[3], 16);
					byte type = Convert.ToByte("0x" + groups[4], 16);
					string data = groups[5].ToString();
					byte checksum = Convert.ToByte("0x" + groups[6], 16);

					// The byte address splits into page and offset: 0x0045 = 69 gives page 1,
					// offset 5, which is character 10 onward.
					int address = (addh << 8) + addl;
					int page = address / AYUCR.PAGESIZE;
					int offset = address % AYUCR.PAGESIZE;

					// A record is valid when the two's complement of the low eight bits of its
					// byte sum equals the checksum byte.
					int CS = len + addl + addh + type + HexToSum(data);
					if (((~CS + 1) & 0xFF) != checksum)
						throw new ApplicationException("Bad checksum in file");

					// Only type 0 records that fall inside the 64 pages are stored, and other
					// records are checked and then dropped.
					if (type == 0 && page < pages.Length)
					{
						// A new page starts as all spaces so that bytes never given stay blank,
						// and the data is spliced in at its offset.
						if (pages[page] == null)
							pages[page] = "".PadRight(AYUCR.PAGESIZE * 2);
						pages[page] = pages[page].Substring(0, offset*2) + data + pages[page].Substring(offset*2 + data.Length);
					}
				}
			}

			UpdateModelVersion();
		}

		public void Write(string filename)
		{
			Regex rex = new Regex(@"(\s*)(\S+)(.*)", RegexOptions.IgnoreCase);

			using (StreamWriter writer = new StreamWriter(filename))
			{
				// Each page goes out as four 16-byte segments, where offset counts characters and
				// address counts bytes.
				for (int page = 0; page <= AYUCR.MAXADDR; page++) if (pages[page] != null)
				  for (int segment = 0; segment < AYUCR.PAGESIZE / 16; segment++)
				  {
					  int offset = segment * (AYUCR.PAGESIZE / 2);
					  int address = (page * AYUCR.PAGESIZE) + offset/2;
					  string rem = pages[page].Substring(offset, AYUCR.PAGESIZE / 2);
					  
					  // Leading spaces move the address on by one for every two characters, and
					  // each hex run becomes one record. Blanks therefore split records, and an
					  // all-blank segment writes nothing. For example, four spaces then AABB at
					  // segment address 0x40 give a 2-byte record at 0x42.
					  while (true)
					  {
						  Match match = rex.Match(rem);
						  GroupCollection groups = match.Groups;

						  string space = groups[1].ToString();
						  string data = groups[2].ToString();
						  string tail = groups[3].ToString();

						  if (data == "")
							  break;

						  address += space.Length / 2;
						  int CS = data.Length / 2 + (address >> 8) + (address & 0xFF) + HexToSum(data);
						  int checksum = (~CS + 1) & 0xFF;
						  writer.WriteLine(":{0:X2}{1:X4}{2:X2}{3}{4:X2}", data.Length / 2, address, 0, data, checksum);
						  address += data.Length / 2;

						  rem = tail;
					  }
				  }

				writer.WriteLine(":00000001FF");
			}
		}

		public string Dump()
		{
			string s = "";
			// Each row shows 8 bytes: the address, the hex pairs, then the characters, with blank
			// and control bytes shown as dots.
			for (int page = 0; page < pages.Length; page++) if (pages[page] != null)
				{
					for (int segment = 0; segment <= 7; segment++)
					{
						int offset = segment * AYUCR.PAGESIZE / 4;
						int address = (page * AYUCR.PAGESIZE) + offset / 2;

						s += String.Format("{0:X4} ", address);

						for (int col = 0; col < 8; col++)
							s += pages[page].Substring(offset + col * 2, 2) + " ";
						s += "  ";
						for (int col = 0; col < 8; col++)
						{
							string str = pages[page].Substring(offset + col * 2, 2);
							char character = str == "  " ? '\0' : Convert.ToChar(Convert.ToByte("0x" + str, 16));
							s += Char.IsControl(character) ? '.' : character;
						}
						s += "\n";

					}
				}
			return s;
		}

		/// <summary>
		/// Strings are compared by value, null matches null, and both bounds are inclusive.
		/// </summary>
		public bool Compare(Firmware other, int low, int high)
		{
			for (int page = low; page <= high; page++)
			{
				if (pages[page] != other.pages[page])
					return false;
			}
			return true;
		}

		private void UpdateModelVersion()
		{
			// Takes the first byte of every two-byte word in each captured run as a character.
			// With no match, both strings become empty, and a null page 1 leaves them unchanged.
			Regex rex = new Regex(@"(5634\S+?)0034.*?(\S\S34\S+?)0034", RegexOptions.IgnoreCase);
			string page = pages[1];
			if(page != null)
			{
				Match match = rex.Match(page);
				GroupCollection groups = match.Groups;

				string hex = groups[1].ToString();
				version = "";
				for(int i=0; i<hex.Length; i+=4)
					version += Convert.ToChar(Convert.ToByte("0x" + hex.Substring(i, 2), 16));

				hex = groups[2].ToString();
				model = "";
				for(int i=0; i<hex.Length; i+=4)
					model += Convert.ToChar(Convert.ToByte("0x" + hex.Substring(i, 2), 16));
			}
		}
	}
}
