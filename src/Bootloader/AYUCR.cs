/*
 * Drives a serial bootloader. Connect opens the port and, if running firmware answers OK, reads
 * its model and version and switches it into bootloader mode. It then waits for the bootloader's K
 * prompt, so Connect must succeed before any other call. Single pages of 64 bytes are read, erased
 * or written with short frames that carry a little-endian word address and an 8-bit additive
 * checksum. The firmware-level Read and Write add the per-page acknowledgement check and a
 * progress step around those frames.
 */
using System;
using System.IO.Ports;

using System.Windows.Forms;

namespace Bootloader
{
	class AYUCR : IDisposable
	{
		/// <summary>
		/// The image is 64 pages, 0 to MAXADDR, of PAGESIZE bytes each, and Write(Firmware) sends
		/// only pages MINUSER to MAXUSER.
		/// </summary>
		public static ushort PAGESIZE = 64;
		public static ushort MAXADDR = 63;
		public static string NULLVAL = "FF";
		public static ushort MINUSER = 1;
		public static ushort MAXUSER = 55;
		public static ushort MINBOOT = 56;
		public static ushort MAXBOOT = 63;

		public string model;
		public string version;

		PririDex.CommPort port;

		/// <summary>
		/// Reads one byte at a time until an 'O', then returns true only if the very next byte is
		/// 'K'. For example "xOK" gives true and "OX" gives false, and any timed-out read gives
		/// false.
		/// </summary>
		private bool GetOK()
		{
			char state = 'O';
			byte[] InBytes;

			while (true)
			{
				InBytes = port.Read(1);
				if (InBytes.Length == 0)
					return false;
				else if (state == 'O' && InBytes[0] == 'O')
					state = 'K';
				else if (state == 'K')
					break;
			}

			if (InBytes[0] == 'K')
				return true;
			else
				return false;
		}

		public void Connect(int port_num)
		{
			if (port != null && port.Opened)
				throw new ApplicationException("Comm Port Already Open");

			port = new PririDex.CommPort();

			if (port != null && port.Opened)
				throw new ApplicationException("Comm Port Unavailable");

			port.PortNum = port_num;
			port.BaudRate = 2400;
			port.ReadTimeout = 1000;
			port.Open();

			port.Write("\r");
			
			// Without an OK the queries are skipped and another carriage return is sent, and in
			// both cases a K must follow.
			if (GetOK())
			{
				// The first line read after each query is discarded and the second is kept, and
				// GetOK consumes the OK that follows.
				port.Write("/M");
				port.ReadLine();
				model = port.ReadLine();
				GetOK();
				port.Write("/V");
				port.ReadLine();
				version = port.ReadLine();
				GetOK();

				if (version.Length >= 2 && version[0] == 'V' && version[1] == '1')
					throw new ApplicationException("Bootloader unavailable in firmware versions prior to 2.0");

				port.Write("/B");
			}
			else
			{
				port.Write("\r");
			}

			if (port.Read() != "K")
				throw new ApplicationException("Cannot find bootloader");
		}

		public void Dispose()
		{
			port.Close();
		}

		private byte[] Address(ushort page)
		{
			// Turns a page into a word address: page 3 gives 3*64/2 = 96, sent as {96, 0}, and
			// page 63 gives 2016, sent as {0xE0, 0x07}.
			ushort addr = (ushort)(page * AYUCR.PAGESIZE/2);
			return new byte[] { (byte)(addr % 256), (byte)(addr / 256) };
		}

		private byte Checksum(byte[] data)
		{
			// The byte sum wraps modulo 256.
			byte sum=0;
			for (int i = 0; i < data.Length; i++)
				sum += data[i];
			return sum;
		}

		private byte[] Command(Char command, ushort page)
		{
			byte[] address = Address(page);
			// The frame is the command, address low, address high, and a checksum over the two
			// address bytes only.
			byte[] words = new byte[4];
			words[0] = (byte)command;
			words[1] = address[0];
			words[2] = address[1];
			words[3] = Checksum(address);
			return words;
		}

		/// <summary>
		/// Collects everything read until a K or the sixth timed-out read, so a caller that gets
		/// back anything other than exactly "K" has received an error reply or nothing.
		/// </summary>
		private string Wait_K()
		{
			string buffer = "";
			string s;
			int waitcount = 5;

			while (true)
			{
				s = port.Read();
				buffer += s;

				if (s == "K") break;
				if (s == "") if (waitcount-- == 0) break;
			}
			return buffer;
		}

		public byte[] Read(ushort page)
		{
			port.Write(Command('R', page));

			int pos = 0;
			byte[] data = new byte[AYUCR.PAGESIZE];

			do
			{
				// Asks only for the bytes still missing, and an empty read ends the loop, leaving
				// the rest of the page zero.
				byte[] buffer = port.Read(AYUCR.PAGESIZE - pos);

				if (buffer.Length == 0)
					break;
				buffer.CopyTo(data, pos);
				pos += buffer.Length;
			} while (pos < AYUCR.PAGESIZE);

			return data;
		}

		public void Erase(ushort page)
		{
			port.Write(Command('E', page));
		}

		public void Write(ushort page, byte[] data)
		{
			if (data.Length != AYUCR.PAGESIZE)
				throw new ApplicationException("Invalid page size");

			byte[] address = Address(page);
			// The frame is 68 bytes: 'W', two address bytes, 64 data bytes and, at index 67, a
			// checksum over address plus data.
			byte[] words = new byte[1 + 2 + AYUCR.PAGESIZE + 1];
			words[0] = (byte)'W';
			words[1] = address[0];
			words[2] = address[1];
			for (int i = 0; i < data.Length; i++)
				words[i + 3] = data[i];
			words[67] = (byte)(Checksum(address) + Checksum(data));

			port.Write(words);
		}

		// previous firmware is erased, new firmware is written

		public void Write(Firmware firmware, ProgressBar progress)
		{
			// Page 0 and the boot pages are never sent, and each page must be acknowledged with
			// exactly K before the next one goes.
			for (ushort page = AYUCR.MINUSER; page <= AYUCR.MAXUSER; page++)
			{
				string data = firmware.GetPage(page);

				if (data == null)
				{
					Erase(page);
				}
				else
				{
					// Four spaces mark a blank byte pair and are sent as FF3F, the reverse of the
					// mapping in Read(ProgressBar).
					data = data.Replace("    ", "FF3F");
					Write(page, PririDex.HexCon.StringToByte(data));
				}
				string status = Wait_K();
				if (status != "K")
					throw new ApplicationException("Bootloader Error: " + status);
				if (progress != null)
					progress.PerformStep();
			}
		}

		// entire eeprom is read

		public Firmware Read(ProgressBar progress)
		{
			Firmware firmware = new Firmware();

			for (ushort page = 0; page <= AYUCR.MAXADDR; page++)
			{
				byte[] data = Read(page);

				if (data.Length != AYUCR.PAGESIZE)
					throw new ApplicationException("Incomplete page " + page);

				// A page beginning with CK is treated as the device reporting a checksum error.
				if (data[0] == 'C' && data[1] == 'K')
					throw new ApplicationException("Checksum Error: page " + page);

				// After the page come its checksum byte and then a K, which Wait_K consumes.
				byte[] checksum = port.Read(1);
				Wait_K();

				if (checksum[0] != Checksum(data))
					throw new ApplicationException("Checksum Error: page " + page);

				string str = "";
				foreach(byte b in data)
					str += String.Format("{0:X2}", b);
				// Blank pairs turn back into spaces, so a page made only of FF3F becomes blank and
				// is stored as null.
				str = str.Replace("FF3F", "    ");

				if (str.Trim() == "")
					firmware.ClearPage(page);
				else
					firmware.SetPage(page, str);
				
				if (progress != null)
					progress.PerformStep();
			}
			return firmware;
		}
	}
}
