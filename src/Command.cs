using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IxmeZo.Avsm
{
	/// <summary>
	/// One command of the sadmin tool with its arguments; the command's name decides where the
	/// session password goes.
	/// </summary>
	public class Command
	{
		private readonly String name;
		private readonly String[] arguments;

		private Command(String name, String[] arguments)
		{
			this.name = name;
			this.arguments = arguments;
		}

		public static Command CreateCommand(String name, params String[] arguments)
		{
			return new Command(name, arguments);
		}

		private PasswordPosition Position
		{
			get
			{
				switch(name)
				{
					case "status":
						return PasswordPosition.NotUsed;
					case "cert":
						return PasswordPosition.AfterFirstArgument;
					case "enable":
					case "disable":
					case "bu":
					case "eu":
					case "solidify":
					case "unsolidify":
						return PasswordPosition.AfterCommand;
					default:
						return PasswordPosition.BeforeCommand;
				}
			}
		}

		/// <summary>
		/// Runs sadmin and hands each line it prints, standard output then standard error, to output.
		/// </summary>
		public void Execute(String password, Action<String> output)
		{
			var line = new List<String> { name };
			line.AddRange(arguments);
			if(Position != PasswordPosition.NotUsed && !String.IsNullOrEmpty(password))
			{
				// BeforeCommand, AfterCommand and AfterFirstArgument are the places 0, 1 and 2.
				line.InsertRange(Math.Min((int)Position - 1, line.Count), new[] { "-z", password });
			}
			var info = new ProcessStartInfo("sadmin", String.Join(" ", line.Select(x => x.Contains(" ") ? "\"" + x + "\"" : x)))
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using(var process = Process.Start(info))
			{
				var error = process.StandardError.ReadToEndAsync();
				String text;
				while((text = process.StandardOutput.ReadLine()) != null)
					output(text);
				var reader = new StringReader(error.Result);
				while((text = reader.ReadLine()) != null)
					output(text);
				process.WaitForExit();
			}
		}
	}
}
