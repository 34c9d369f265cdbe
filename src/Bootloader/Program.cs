/*
 * Runs MainForm on an STA thread with visual styles on.
 */
using System;
using System.Windows.Forms;

namespace Bootloader
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new MainForm());
		}
	}
}
