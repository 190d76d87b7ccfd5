/*
 * Builds the manager window. When a button is clicked, it copies the password box into the shared
 * ManagerLogic and then runs its steps, whose printed lines are appended to the read-only output
 * box with a time stamp. Buttons that change state follow up with a status report, and Enable and
 * End Update also clean the site configuration, matching the console usage text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.Avsm
{
	/// <summary>
	/// The manager window: a password box, a button for each console option and the output of
	/// their steps.
	/// </summary>
	public class MecManager : Form
	{
		private readonly ManagerLogic logic = new ManagerLogic();
		private readonly TextBox password = new TextBox { Dock = DockStyle.Top, UseSystemPasswordChar = true };
		private readonly TextBox output = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
		private readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };

		public MecManager(List<String> args)
		{
			Text = "Embedded Security Manager";
			Size = new Size(640, 480);
			// A -p followed by a value fills the password box; a trailing -p with nothing after it
			// is ignored.
			var index = args.IndexOf("-p");
			if(index >= 0 && index + 1 < args.Count)
				password.Text = args[index + 1];

			AddButton("Enable", x =>
			{
				logic.ExecuteCommand(Command.CreateCommand("enable"), x);
				logic.ReportUpdateStatus(x);
				logic.CleanSiteConfig(x);
			});
			AddButton("Disable", x =>
			{
				logic.ExecuteCommand(Command.CreateCommand("disable"), x);
				logic.ReportUpdateStatus(x);
			});
			AddButton("Begin Update", x =>
			{
				logic.ExecuteCommand(Command.CreateCommand("bu"), x);
				logic.ReportUpdateStatus(x);
			});
			AddButton("End Update", x =>
			{
				logic.ExecuteCommand(Command.CreateCommand("eu"), x);
				logic.ReportUpdateStatus(x);
				logic.CleanSiteConfig(x);
			});
			AddButton("Solidify", x => logic.RunSolidify(x));
			AddButton("Add Certificates", x =>
			{
				using(var dialog = new OpenFileDialog { Multiselect = true })
				{
					if(dialog.ShowDialog(this) == DialogResult.OK)
						logic.AddCertificates(dialog.FileNames, x);
				}
			});
			AddButton("Clean", x => logic.CleanSiteConfig(x));
			AddButton("Status", x => logic.ReportUpdateStatus(x));

			// Docked controls are laid out from the last added inward, so adding the filling
			// output box first keeps the button row and password box above it.
			Controls.Add(output);
			Controls.Add(buttons);
			Controls.Add(password);
		}

		private void AddButton(String text, Action<Action<String>> steps)
		{
			var button = new Button { Text = text, AutoSize = true };
			button.Click += (sender, e) =>
			{
				// The password is read at click time, so an edit to the box applies from the next
				// click.
				logic.SetSessionPassword(password.Text);
				// Each printed line becomes TIME > TEXT using Program.TimeFormat, the prefix the
				// tests match on.
				steps(x => output.AppendText(String.Format("{0} > {1}{2}", DateTime.Now.ToString(Program.TimeFormat), x, Environment.NewLine)));
			};
			buttons.Controls.Add(button);
		}
	}
}
