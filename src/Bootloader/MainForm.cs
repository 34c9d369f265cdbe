/*
 * A Windows Forms window that loads and saves hex firmware files and reads or programs a
 * controller on a numbered COM port. Every button's work goes through Run, which resets the
 * progress bar to the job's step count and shows any exception in an error box. Run then enables
 * Save and Write only while a firmware image is held. That image lives in the firmware field:
 * ShowFirmware sets it after a file is opened or the controller is read, and Save and Write use
 * it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bootloader
{
	class MainForm : Form
	{
		const string FILTER = "Hex files (*.hex)|*.hex|All files (*.*)|*.*";

		/// <summary>
		/// The value is cast to int and handed to AYUCR.Connect; the 1 to 255 range keeps it
		/// positive.
		/// </summary>
		NumericUpDown portNum = new NumericUpDown();
		Button saveButton;
		Button writeButton;
		Label info = new Label();
		ProgressBar progressBar = new ProgressBar();
		TextBox dump = new TextBox();

		/// <summary>
		/// Null until a file opens or the controller is read, and a failed job leaves the previous
		/// image in place.
		/// </summary>
		Firmware firmware;

		public MainForm()
		{
			Text = "AYUCR Bootloader";
			ClientSize = new Size(640, 480);

			portNum.Minimum = 1;
			portNum.Maximum = 255;
			portNum.Width = 50;
			info.AutoSize = true;
			info.Margin = new Padding(3, 8, 3, 3);
			progressBar.Dock = DockStyle.Bottom;
			progressBar.Step = 1;
			dump.Dock = DockStyle.Fill;
			dump.Multiline = true;
			dump.ReadOnly = true;
			dump.ScrollBars = ScrollBars.Vertical;
			dump.Font = new Font(FontFamily.GenericMonospace, 9);

			FlowLayoutPanel bar = new FlowLayoutPanel();
			bar.Dock = DockStyle.Top;
			bar.AutoSize = true;
			Label portLabel = new Label();
			portLabel.Text = "Port COM";
			portLabel.AutoSize = true;
			portLabel.Margin = info.Margin;
			bar.Controls.Add(portLabel);
			bar.Controls.Add(portNum);
			bar.Controls.Add(NewButton("Open...", OpenFile));
			saveButton = NewButton("Save...", SaveFile);
			bar.Controls.Add(saveButton);
			bar.Controls.Add(NewButton("Read", ReadController));
			writeButton = NewButton("Write", WriteController);
			bar.Controls.Add(writeButton);
			bar.Controls.Add(info);

			// dump is added first because Windows Forms docks the last-added controls first, so
			// bar and progressBar claim their edges before dump fills the rest.
			Controls.Add(dump);
			Controls.Add(progressBar);
			Controls.Add(bar);
			// At this point firmware is null, so Save and Write start disabled.
			UpdateButtons();
		}

		Button NewButton(string text, EventHandler click)
		{
			Button button = new Button();
			button.Text = text;
			button.Click += click;
			return button;
		}

		void UpdateButtons()
		{
			saveButton.Enabled = firmware != null;
			writeButton.Enabled = firmware != null;
		}

		// Runs one job; whatever it throws is shown, and the window stays usable.
		void Run(int steps, Action job)
		{
			// Value is reset before Maximum changes; file jobs pass 0 steps and leave the bar
			// empty.
			progressBar.Value = 0;
			progressBar.Maximum = steps;
			try
			{
				job();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			// Runs after both success and failure, so the buttons follow whatever firmware now
			// holds.
			UpdateButtons();
		}

		void ShowFirmware(Firmware shown, string model, string version)
		{
			firmware = shown;
			info.Text = "Model: " + model + "   Version: " + version;
			// Dump separates rows with "\n", but a multiline TextBox only breaks lines on "\r\n".
			dump.Text = firmware.Dump().Replace("\n", "\r\n");
		}

		void OpenFile(object sender, EventArgs e)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Filter = FILTER;
				// Run is called inside the using block, so dialog.FileName is read before the
				// dialog is disposed; Cancel does nothing.
				if (dialog.ShowDialog(this) == DialogResult.OK)
					Run(0, delegate
					{
						Firmware opened = new Firmware();
						opened.Read(dialog.FileName);
						ShowFirmware(opened, opened.Model, opened.Version);
					});
			}
		}

		void SaveFile(object sender, EventArgs e)
		{
			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				dialog.Filter = FILTER;
				if (dialog.ShowDialog(this) == DialogResult.OK)
					Run(0, delegate { firmware.Write(dialog.FileName); });
			}
		}

		void ReadController(object sender, EventArgs e)
		{
			Run(AYUCR.MAXADDR + 1, delegate
			{
				using (AYUCR ayucr = new AYUCR())
				{
					ayucr.Connect((int)portNum.Value);
					// ShowFirmware runs before the connection is disposed, while ayucr.model and
					// ayucr.version are still at hand.
					ShowFirmware(ayucr.Read(progressBar), ayucr.model, ayucr.version);
				}
			});
		}

		// Programs the user pages, reads the whole controller back and compares the user pages.
		void WriteController(object sender, EventArgs e)
		{
			// The bar's Maximum covers both passes: the count from MINUSER to MAXUSER inclusive
			// for Write, then MAXADDR + 1 for the read-back.
			Run(AYUCR.MAXUSER - AYUCR.MINUSER + 1 + AYUCR.MAXADDR + 1, delegate
			{
				using (AYUCR ayucr = new AYUCR())
				{
					ayucr.Connect((int)portNum.Value);
					ayucr.Write(firmware, progressBar);
					Firmware readBack = ayucr.Read(progressBar);
					// Only the user range is compared, so differences outside it do not trigger
					// the warning.
					if (firmware.Compare(readBack, AYUCR.MINUSER, AYUCR.MAXUSER))
						MessageBox.Show(this, "User pages verified", Text);
					else
						MessageBox.Show(this, "User pages differ from the firmware", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			});
		}
	}
}
