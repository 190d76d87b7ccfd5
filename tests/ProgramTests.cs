/*
 * Checks the console options and window buttons end to end. Run starts the program with a PATH,
 * preload library and environment that point sadmin at the test's own state, and returns what it
 * printed to standard output. File creates real files for the commands that need paths. The window
 * test builds MecManager in-process and clicks its buttons.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace IxmeZo.Avsm.Tests
{
	/// <summary>
	/// Starts the built AVSM.exe under Mono as a user does, with the sadmin stand-in first on PATH
	/// and a fresh state folder for each test.
	/// </summary>
	public class ProgramTests
	{
		static readonly String Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AVSM.exe");
		static readonly String Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
		readonly String state = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		String Run(params String[] args)
		{
			// Every argument is quoted, so a path containing spaces stays one argument.
			var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + String.Join(" ", args.Select(x => "\"" + x + "\"")))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			// These variables go only to the child process, so the test runner's own environment
			// is unchanged.
			info.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
			info.EnvironmentVariables["LD_PRELOAD"] = Stubs + "/kernel32.so";
			info.EnvironmentVariables["SADMIN_STATE"] = state;
			info.EnvironmentVariables["SADMIN_ROOT"] = Path.Combine(state, "root");
			using(var process = Process.Start(info))
			{
				// Standard error is not redirected, so only standard output is returned; reading
				// it to the end before WaitForExit keeps a full pipe from blocking the child.
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		String File(String name)
		{
			// Files go under root, the same folder passed as SADMIN_ROOT, and each file's content
			// is its own name.
			var path = Path.Combine(Directory.CreateDirectory(Path.Combine(state, "root")).FullName, name);
			System.IO.File.WriteAllText(path, name);
			return path;
		}

		[Fact]
		public void UsageWhenNoArgumentsOrAnUnknownOption()
		{
			Assert.Contains("-mfgunso FILE", Run());
			Assert.Contains("-mfgunso FILE", Run("-unknown"));
		}

		[Fact]
		public void PasswordIsRefusedWithoutPAndAcceptedWithIt()
		{
			// No -p is given, so this run sends no -z; it sets the password that the later runs
			// must supply.
			Assert.Contains("> Password set.", Run("-z", "passwd", "secret"));
			// Without -p the enable is refused, but the status report still runs and shows
			// Enabled: off.
			var refused = Run("-enable");
			Assert.Contains("Invalid password.", refused);
			Assert.Contains("> Enabled: off", refused);
			Assert.Matches(@"\d\d:\d\d:\d\d > Enabled: on", Run("-p", "secret", "-enable"));
			Assert.Contains("> Enabled: off", Run("-p", "secret", "-disable"));
			// A -p with no value and a password with no option each print their own message.
			Assert.Contains("Password not supplied.", Run("-p"));
			Assert.Contains("Command not supplied.", Run("-p", "secret"));
			Assert.Contains("> Command not supplied.", Run("-z"));
		}

		[Fact]
		public void UpdateModeBeginsAndEnds()
		{
			Assert.Contains("> Update mode: on", Run("-bu"));
			Assert.Contains("> Update mode: off", Run("end-update"));
		}

		[Fact]
		public void SolidifyThenUnsolidifyAndClean()
		{
			var config = File("config");
			var other = File("other");
			Assert.Contains("Solidified files: 2", Run("-solidify"));
			// Two files were solidified; unsolidifying other here and config through -clean leaves
			// 0 for the status check.
			Assert.Contains("Unsolidified: " + other, Run("-mfgunso", other));
			// The config file beside AVSM.exe names the config file in SiteConfigFiles; the
			// finally removes it so no later run sees the setting.
			System.IO.File.WriteAllText(Exe + ".config", "<configuration><appSettings><add key=\"SiteConfigFiles\" value=\"" + config + "\"/></appSettings></configuration>");
			try
			{
				Assert.Contains("> Unsolidified: " + config, Run("-clean"));
			}
			finally
			{
				System.IO.File.Delete(Exe + ".config");
			}
			Assert.Contains("> Solidified files: 0", Run("-status"));
		}

		[Fact]
		public void CertificatesAddedAndMissingReported()
		{
			// -cert with no files prints the usage.
			Assert.Contains("\t-cert FILE ...", Run("-cert"));
			// One real file and one missing name: the missing one is reported and skipped, so
			// status counts 1 certificate.
			var output = Run("-cert", File("one.pem"), "missing.pem");
			Assert.Contains("> Certificate added: ", output);
			Assert.Contains("> Certificate file not found: missing.pem", output);
			Assert.Contains("> Certificates: 1", Run("-status"));
		}

		[Fact]
		public void WindowButtonsRunTheirSteps()
		{
			Run("-z", "passwd", "secret");
			// The window runs sadmin from this test process, so PATH and SADMIN_STATE are set on
			// the process itself, and no preload library or SADMIN_ROOT is set.
			Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
			Environment.SetEnvironmentVariable("SADMIN_STATE", state);
			using(var window = new MecManager(new[] { "-gui", "-p", "secret" }.ToList()))
			{
				window.Show();
				// The buttons sit inside the FlowLayoutPanel, so the search goes one level into
				// each top control as well as taking the control itself.
				var controls = window.Controls.Cast<Control>().SelectMany(x => x.Controls.Cast<Control>().Concat(new[] { x })).ToList();
				controls.OfType<Button>().Single(x => x.Text == "Enable").PerformClick();
				controls.OfType<Button>().Single(x => x.Text == "Status").PerformClick();
				// The output box is the only read-only TextBox, since the password box is
				// editable.
				var output = controls.OfType<TextBox>().Single(x => x.ReadOnly).Text;
				Assert.Contains("> Enabled.", output);
				Assert.Matches(@"\d\d:\d\d:\d\d > Enabled: on", output);
			}
		}
	}
}
