/*
 * xUnit tests that drive AYUCR against an external controller process reached through a file named
 * after the COM port. StartController launches that process with the port name and arguments, then
 * waits for the file to appear. Connect wraps each test so the process is killed and the file
 * removed even when the job throws. The tests cover connect results, the refusal of old versions
 * and a program-then-read-back check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Bootloader
{
	// Each test runs the controller's stand-in (stubs/ayucr) on a port of its own; the tests run
	// with stubs/ptymodem.so preloaded, as the README's test command does.
	public class AYUCRTests
	{
		static Process StartController(int port, string arguments)
		{
			string name = "COM" + port;
			// Removes a stale file so the wait loop sees only the new process's port.
			File.Delete(name);
			string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ayucr");
			Process controller = Process.Start(new ProcessStartInfo(stub, name + " " + arguments) { UseShellExecute = false });
			// Polls up to 100 times at 50 ms, about five seconds, and returns even if the file
			// never appears.
			for (int wait = 0; wait < 100 && !File.Exists(name); wait++)
				Thread.Sleep(50);
			return controller;
		}

		static void Connect(int port, string arguments, Action<AYUCR> job)
		{
			using (Process controller = StartController(port, arguments))
			{
				try
				{
					using (AYUCR ayucr = new AYUCR())
					{
						ayucr.Connect(port);
						job(ayucr);
					}
				}
				finally
				{
					controller.Kill();
					File.Delete("COM" + port);
				}
			}
		}

		[Fact]
		public void ConnectToApplicationGivesModelAndVersion()
		{
			Connect(41, "AYUCR V2.1", ayucr =>
			{
				Assert.Equal("AYUCR", ayucr.model);
				Assert.Equal("V2.1", ayucr.version);
			});
		}

		[Fact]
		public void ConnectRefusesVersionOne()
		{
			// The exception comes out of ayucr.Connect, so the empty job never runs.
			ApplicationException error = Assert.Throws<ApplicationException>(() => Connect(42, "AYUCR V1.5", ayucr => { }));
			Assert.Equal("Bootloader unavailable in firmware versions prior to 2.0", error.Message);
		}

		[Fact]
		public void ConnectReachesBootloaderWithoutApplication()
		{
			Connect(43, "", ayucr => Assert.Null(ayucr.version));
		}

		[Fact]
		public void ProgramThenReadBackVerifies()
		{
			Firmware firmware = FirmwareTests.Open(FirmwareTests.SAMPLE);
			Connect(44, "AYUCR V2.1", ayucr =>
			{
				ayucr.Write(firmware, null);
				// Page 2 is then left out, so the second programming erases it.
				firmware.ClearPage(2);
				ayucr.Write(firmware, null);
				// The cast selects the Read overload that takes a ProgressBar when the argument is
				// null.
				Firmware readBack = ayucr.Read((System.Windows.Forms.ProgressBar)null);

				Assert.True(firmware.Compare(readBack, AYUCR.MINUSER, AYUCR.MAXUSER));
				Assert.Null(readBack.GetPage(2));
			});
		}
	}
}
