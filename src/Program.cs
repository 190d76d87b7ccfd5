/*
 * Runs ManagerLogic operations either from a Windows Forms window or from the console. With no
 * arguments it only prints usage. Otherwise a named mutex admits one instance, and "-gui" anywhere
 * in the arguments opens MecManager with all of them. Any other call takes an optional leading "-p
 * PASSWORD" pair and dispatches on the next argument. AttachedConsole wraps the console paths so
 * that output reaches the launching console or a newly allocated one.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32.SafeHandles;

namespace IxmeZo.Avsm
{
	internal static class Program
	{
		public const String TimeFormat = "HH:mm:ss";

		#region Gui/Console Mode Handling (Including Attached Console Fanfare)
		[STAThread]
		static void Main(String[] args)
		{
			var al = args.ToList();
			if(!al.Any())
			{
				using(new AttachedConsole())
				{
					ManagerLogic.printUsage();
				}
				return;
			}
			bool createdNew;
			// createdNew is false when another process already holds the "AVSM" mutex, so a second
			// instance stops here; the no-argument usage path above runs before this check.
			using(new Mutex(true, "AVSM", out createdNew))
			{
				if(!createdNew)
				{
					MessageBox.Show("An instance of Embedded Security Manager is already running.");
					return;
				}
							
				// Matched case-insensitively and at any position, unlike the exact switch below;
				// the form receives every argument, "-p" included.
				if(al.Any(x => x.Equals("-gui", StringComparison.InvariantCultureIgnoreCase)))
				{
					try
					{
						Application.EnableVisualStyles();
						Application.SetCompatibleTextRenderingDefault(false);
						Application.Run(new MecManager(al));
					}
					catch(Exception ex)
					{
						// Exceptions escaping the form loop are written to Console and swallowed;
						// no AttachedConsole is opened on this path.
						Console.WriteLine(ex);
					}
					return;
				}

				using(new AttachedConsole())
				{
					var logic = new ManagerLogic();
					
					// A leading "-p" needs both a password and a command: ["-p"] and ["-p","pw"]
					// print usage, while ["-p","pw","-status"] sets the password and leaves
					// ["-status"].
					if(al.FirstOrDefault() == "-p")
					{
						if(al.Count < 2)
						{
							Console.WriteLine("Password not supplied.");
							ManagerLogic.printUsage();
							return;
						}

						if(al.Count == 2)
						{
							Console.WriteLine("Command not supplied.");
							ManagerLogic.printUsage();
							return;
						}

						logic.SetSessionPassword(al[1]);
						al = al.Skip(2).ToList();
					}

					// Never empty here, because the list had items on entry and the "-p" branch
					// keeps at least one; cases compare exactly, so "-STATUS" falls to usage.
					var arg = al.First();

					switch(arg)
					{
						case "-enable":
						{
							WriteMessage("Enabling McAfee Embedded Control.");
							logic.ExecuteCommand(Command.CreateCommand("enable"), x => Console.WriteLine(x));
							logic.ReportUpdateStatus(x => WriteMessage(x));
							WriteMessage("Cleaning up...");
							logic.CleanSiteConfig(x => WriteMessage(x));
							break;
						}
						case "-disable":
						{
							WriteMessage("Disabling McAfee Embedded Control.");
							logic.ExecuteCommand(Command.CreateCommand("disable"), x => Console.WriteLine(x));
							logic.ReportUpdateStatus(x => WriteMessage(x));
							break;
						}
						case "-bu":
						case "begin-update":
						{
							WriteMessage("Beginning update mode.");
							logic.ExecuteCommand(Command.CreateCommand("bu"), x => Console.WriteLine(x));
							logic.ReportUpdateStatus(x => WriteMessage(x));
							break;
						}
						case "-eu":
						case "end-update":
						{
							WriteMessage("Leaving update mode.");
							logic.ExecuteCommand(Command.CreateCommand("eu"), x => Console.WriteLine(x));
							logic.ReportUpdateStatus(x => WriteMessage(x));
							// Leaving update mode also cleans site config, as enabling does;
							// beginning update mode does not.
							logic.CleanSiteConfig(x => WriteMessage(x));
							break;
						}
						case "-solidify":
						{
							WriteMessage("Solidifying Current Files. This may take a few minutes.");
							logic.RunSolidify(x => Console.WriteLine(x));
							break;
						}
						case "-cert":
						{
							Console.WriteLine("Adding Certificate");
							// Without files this returns early and skips the closing prompt.
							if(al.Count < 2)
							{
								Console.WriteLine("Usage:");
								Console.WriteLine("\t-cert FILE ...");
								return;
							}
							Console.WriteLine("Processing input...");
							logic.AddCertificates(al.Skip(1), x => WriteMessage(x));
							break;
						}
						case "-mfgunso":
						{
							// Each following argument becomes its own unsolidify command run with
							// logic.mecPassword; with none, nothing runs and only the prompt
							// prints.
							foreach(var file in al.Skip(1))
							{
								var command = Command.CreateCommand("unsolidify", new[] { file });
								command.Execute(logic.mecPassword, x =>
								{
									Console.WriteLine(x);
								});
							}
							break;
						}
						case "-clean":
						{
							WriteMessage("Cleaning Solidified Files");
							logic.CleanSiteConfig(x => WriteMessage(x));
							break;
						}
						case "-status":
						{
							WriteMessage("Showing Status");
							logic.ReportUpdateStatus(x => WriteMessage(x));
							break;
						}
						case "-z":
						{
							logic.ExecuteHelper(al.Skip(1), x => WriteMessage(x));
							break;
						}
						default:
						{
							// Unknown commands print usage and return before the prompt.
							ManagerLogic.printUsage();
							return;
						}
					}

					Console.WriteLine("Press Enter to continue.");
				}
			}
		}

		/// <summary>
		/// Prefixes local time, so "Showing Status" prints as "09:30:00 &gt; Showing Status".
		/// </summary>
		private static void WriteMessage(String message)
		{
			Console.WriteLine(String.Format("{0} > {1}", DateTime.Now.ToString(TimeFormat), message));
		}

		/// <summary>
		/// Provides a console for the span of a using block: the launching process's console when
		/// attaching succeeds, otherwise a new one that Dispose releases.
		/// </summary>
		private sealed class AttachedConsole : IDisposable
		{
			/// <summary>
			/// Unsigned forms of the Win32 values -1, -11 and -12.
			/// </summary>
			private const UInt32 ATTACH_PARENT_PROCESS = 0xFFFFFFFF;
			private const UInt32 STD_OUTPUT_HANDLE = 0xFFFFFFF5;
			private const UInt32 STD_ERROR_HANDLE = 0xFFFFFFF4;
			private const UInt32 DUPLICATE_SAME_ACCESS = 2;

			/// <summary>
			/// True only when attaching failed and AllocConsole ran.
			/// </summary>
			private readonly bool allocated;

			#region PInvoke

			[StructLayout(LayoutKind.Sequential)]
			struct BY_HANDLE_FILE_INFORMATION
			{
				public UInt32 FileAttributes;
				public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
				public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
				public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
				public UInt32 VolumeSerialNumber;
				public UInt32 FileSizeHigh;
				public UInt32 FileSizeLow;
				public UInt32 NumberOfLinks;
				public UInt32 FileIndexHigh;
				public UInt32 FileIndexLow;
			};

			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool AllocConsole();

			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool AttachConsole(UInt32 dwProcessId);

			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool FreeConsole();

			[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
			[return : MarshalAs(UnmanagedType.Bool)]
			static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out BY_HANDLE_FILE_INFORMATION lpFileInformation);

			[DllImport("kernel32.dll", SetLastError = true)]
			static extern SafeFileHandle GetStdHandle(UInt32 nStdHandle);

			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool SetStdHandle(UInt32 nStdHandle, SafeFileHandle hHandle);

			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool DuplicateHandle(
				IntPtr hSourceProcessHandle,
				SafeHandle hSourceHandle,
				IntPtr hTargetProcessHandle,
				out SafeFileHandle lpTargetHandle,
				UInt32 dwDesiredAccess,
				Boolean bInheritHandle,
				UInt32 dwOptions);

			#endregion

			public AttachedConsole()
			{
				var currentOut = GetStdHandle(STD_OUTPUT_HANDLE);
				var currentErr = GetStdHandle(STD_ERROR_HANDLE);
				var currentProcess = Process.GetCurrentProcess().Handle;

				SafeFileHandle stdOut, stdErr;
				BY_HANDLE_FILE_INFORMATION bhfi;
				
				// Copies of the pre-attach handles are taken before AttachConsole, because
				// attaching can replace the process's standard handles.
				DuplicateHandle(currentProcess, currentOut, currentProcess, out stdOut, 0, true, DUPLICATE_SAME_ACCESS);
				DuplicateHandle(currentProcess, currentErr, currentProcess, out stdErr, 0, true, DUPLICATE_SAME_ACCESS);

				// ATTACH_PARENT_PROCESS means the console of the launching process.
				if(!AttachConsole(ATTACH_PARENT_PROCESS))
				{
					AllocConsole();
					allocated = true;
				}

				// Both branches point standard output back at the pre-attach handle: the duplicate
				// when the post-attach handle answers GetFileInformationByHandle, the original
				// otherwise.
				if(GetFileInformationByHandle(GetStdHandle(STD_OUTPUT_HANDLE), out bhfi))
				{
					SetStdHandle(STD_OUTPUT_HANDLE, stdOut);
				}
				else
				{
					SetStdHandle(STD_OUTPUT_HANDLE, currentOut);
				}

				// Same restore for standard error.
				if(GetFileInformationByHandle(GetStdHandle(STD_ERROR_HANDLE), out bhfi))
				{
					SetStdHandle(STD_ERROR_HANDLE, stdErr);
				}
				else
				{
					SetStdHandle(STD_ERROR_HANDLE, currentErr);
				}
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			private void Dispose(Boolean disposing)
			{
				// Only a console this object allocated is freed; an attached parent console stays
				// attached.
				if(!disposing || !allocated)
					return;

				FreeConsole();
			}
		}
		#endregion
	}
}
