/*
 * Turns each console option and window button into one or more sadmin runs. A caller sets the
 * session password, then calls a step, and each step builds a Command and hands it, with the
 * stored password and the caller's output callback, to Command.Execute. The password stays in a
 * public field until it is set again, so it applies to every later step.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace IxmeZo.Avsm
{
	/// <summary>
	/// The steps behind each console option and window button, run with the session password.
	/// </summary>
	public class ManagerLogic
	{
		/// <summary>
		/// ExecuteCommand reads this on every run; when it is null or empty, Command.Execute adds
		/// no -z pair.
		/// </summary>
		public String mecPassword;

		public static void printUsage()
		{
			Console.WriteLine("Usage: AVSM [-p PASSWORD] OPTION");
			Console.WriteLine("\t-enable\t\t\tenable, show status, clean site configuration");
			Console.WriteLine("\t-disable\t\tdisable, show status");
			Console.WriteLine("\t-bu, begin-update\tbegin update mode, show status");
			Console.WriteLine("\t-eu, end-update\t\tend update mode, show status, clean site configuration");
			Console.WriteLine("\t-solidify\t\tsolidify the current files");
			Console.WriteLine("\t-cert FILE ...\t\tadd each file as a certificate");
			Console.WriteLine("\t-mfgunso FILE ...\tunsolidify each file");
			Console.WriteLine("\t-clean\t\t\tclean site configuration");
			Console.WriteLine("\t-status\t\t\tshow status");
			Console.WriteLine("\t-z COMMAND ARGS ...\trun any sadmin command");
			Console.WriteLine("\t-gui\t\t\topen the manager window");
		}

		public void SetSessionPassword(String password)
		{
			mecPassword = password;
		}

		public void ExecuteCommand(Command command, Action<String> output)
		{
			command.Execute(mecPassword, output);
		}

		public void ReportUpdateStatus(Action<String> output)
		{
			ExecuteCommand(Command.CreateCommand("status"), output);
		}

		public void RunSolidify(Action<String> output)
		{
			ExecuteCommand(Command.CreateCommand("solidify"), output);
		}

		public void AddCertificates(IEnumerable<String> files, Action<String> output)
		{
			foreach(var file in files)
			{
				// A missing file is reported and skipped, so the remaining files are still added.
				if(!File.Exists(file))
				{
					output("Certificate file not found: " + file);
					continue;
				}
				// cert puts the password after its first argument, so with password p this runs
				// sadmin cert add -z p followed by the full path.
				ExecuteCommand(Command.CreateCommand("cert", "add", Path.GetFullPath(file)), output);
			}
		}

		/// <summary>
		/// Unsolidifies each path in the appSettings value SiteConfigFiles, so that the site's own
		/// configuration files stay writable.
		/// </summary>
		public void CleanSiteConfig(Action<String> output)
		{
			// A missing setting becomes an empty string, and RemoveEmptyEntries drops empty
			// pieces, so a value of "a;;b;" gives the two files a and b.
			var files = (ConfigurationManager.AppSettings["SiteConfigFiles"] ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			if(!files.Any())
				output("No site configuration files set.");
			// unsolidify puts the password right after the command, so each run is sadmin
			// unsolidify -z PASSWORD FILE when a password is set.
			foreach(var file in files)
				ExecuteCommand(Command.CreateCommand("unsolidify", file), output);
		}

		/// <summary>
		/// Runs the first argument as a sadmin command with the rest as its arguments.
		/// </summary>
		public void ExecuteHelper(IEnumerable<String> arguments, Action<String> output)
		{
			if(!arguments.Any())
			{
				output("Command not supplied.");
				return;
			}
			// A name not listed in Command puts the password before it, so the arguments passwd
			// secret with password p run sadmin -z p passwd secret.
			ExecuteCommand(Command.CreateCommand(arguments.First(), arguments.Skip(1).ToArray()), output);
		}
	}
}
