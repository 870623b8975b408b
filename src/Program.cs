/*
 * Watches one configured file and, once its last non-empty line equals the end signature, deletes
 * it and starts each program listed in it with its arguments, waiting for each to exit in serial
 * mode. Startup needs a complete config, moves the log into LogPath, and can hide the console. A
 * daily timer purges old logs. Created and changed events, plus a file already present at start,
 * all lead to ReadFile. ReadFile switches the watcher off while it works.
 */
using System;
using System.Collections.Generic;
using NIStart;
using System.IO;
using System.Threading;
using static System.Text.Encoding;
using System.Runtime.InteropServices;

class Program
{
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern IntPtr GetConsoleWindow();
	[DllImport("User32.dll")]
	static extern Int32 SetWindowLong(IntPtr hWnd, Int32 nIndex, Int32 dwNewLong);
	[DllImport("User32.dll")]
	static extern Int32 GetWindowLong(IntPtr hWnd, Int32 nIndex);
	[DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

	const int GWL_EXSTYLE = -20;
	const int WS_EX_APPWINDOW = 0x40000;
	/// <summary>
	/// Clears WS_EX_APPWINDOW from the extended style, then calls ShowWindow with 5 to show the
	/// window or 0 to hide it.
	/// </summary>
	static void HideWindowFromTaskbar(IntPtr pMainWindow, bool bShow)
	{
		SetWindowLong(pMainWindow, GWL_EXSTYLE, GetWindowLong(pMainWindow, GWL_EXSTYLE) & ~WS_EX_APPWINDOW);
		if (bShow)
			ShowWindow(pMainWindow, 5);
		else
			ShowWindow(pMainWindow, 0);
	}

	static void Main(string[] args)
	{
		// Until the config is read, this name sits in the working directory, so a config error is
		// logged there.
		string LogFileName = "NIS" + DateTime.Now.ToString("yyyyMMdd") + ".log";
		Config cfg = new Config();
		if (!cfg.IsInitialized) 
		{
			Log("Config Fehler.");
			Console.WriteLine("Config Fehler.");
			Console.ReadKey();
			return;
		}
		if (cfg.LogPath== "") 
		{
			cfg.LogPath= Directory.GetCurrentDirectory();
		}
		if (!cfg.Visibility) 
		{
			HideWindowFromTaskbar(GetConsoleWindow(), false);
		}
		// The date is fixed at startup, so one run writes to a single log file however long it
		// lasts.
		LogFileName = cfg.LogPath + Path.DirectorySeparatorChar + "NIS" + DateTime.Now.ToString("yyyyMMdd") + ".log";
		// The first purge runs after one second, then every 86,400,000 ms, which is one day.
		System.Threading.Timer timer = new System.Threading.Timer(DeleteOldLogs, null, 1000, (int)TimeSpan.FromDays(1.0).TotalMilliseconds);
		void DeleteOldLogs(object state)
		{
			if (cfg.LogPath!= "") 
			{
				DirectoryInfo directoryInfo = new DirectoryInfo(cfg.LogPath);
				FileInfo[] files = directoryInfo.GetFiles("*.log");
				foreach (var fl in files)
				{
					// Age counts from creation time, and every *.log file in LogPath older than 30
					// days is deleted.
					TimeSpan age = DateTime.Now.Subtract(fl.CreationTime);
					TimeSpan maxAge = new TimeSpan(30, 0, 0, 0);
					if (age > maxAge) fl.Delete();
				}
			}
		}

		FileSystemWatcher watcher = new FileSystemWatcher(cfg.Path);
		try
		{ 
			watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
				| NotifyFilters.Attributes
				| NotifyFilters.Size
				| NotifyFilters.LastWrite
				| NotifyFilters.LastAccess
				| NotifyFilters.CreationTime
				| NotifyFilters.Security;

			watcher.Changed += OnChanged;
			watcher.Created += OnCreated;
			watcher.Deleted += OnDeleted;
			watcher.Renamed += OnRenamed;
		watcher.Error += OnError;

		watcher.Filter = cfg.FileName;
		watcher.EnableRaisingEvents = true;
		// The watcher reports only later events, so a file already waiting is processed now.
		if (File.Exists(cfg.FullFile))
		{
			ReadFile();
		}
		Console.WriteLine("Watch started");
		ConsoleKeyInfo key;
		// Only Ctrl+C read as a key ends the loop, and every other key is ignored.
		while ((key = Console.ReadKey()).Key != ConsoleKey.C || key.Modifiers != ConsoleModifiers.Control)
		{
		}
		}
		finally { if (watcher != null) watcher.Dispose(); timer.Dispose(); }
		void OnChanged(object sender, FileSystemEventArgs e)
		{
			if (e.ChangeType != WatcherChangeTypes.Changed)
			{
				return;
			}
			Log("Changed: " + e.FullPath);
			Console.WriteLine($"Changed: {e.FullPath}");
			ReadFile();
		}

		void OnCreated(object sender, FileSystemEventArgs e)
		{
			string value = $"Created: {e.FullPath}";
			Log(value);
			Console.WriteLine(value);
			ReadFile();
		}

		void OnDeleted(object sender, FileSystemEventArgs e)
		{
			Log("Deleted: " + e.FullPath);
			Console.WriteLine($"Deleted: {e.FullPath}");
		}

		void OnRenamed(object sender, RenamedEventArgs e)
		{
			Console.WriteLine($"Renamed:");
			Console.WriteLine($"    Old: {e.OldFullPath}");
			Console.WriteLine($"    New: {e.FullPath}");
		}

		void OnError(object sender, ErrorEventArgs e) =>
			PrintException(e.GetException());

		// Prints the exception and then each inner exception recursively, stopping at null.
		void PrintException(Exception? ex)
		{
			if (ex != null)
			{
				Console.WriteLine($"Message: {ex.Message}");
				Console.WriteLine("Stacktrace:");
				Console.WriteLine(ex.StackTrace);
				Console.WriteLine();
				PrintException(ex.InnerException);
			}
		}
		void ReadFile()
		{
			// Events stay off while the file is read and deleted, so this method's own delete
			// doesn't raise a new event. Each exit path turns them back on.
			watcher.EnableRaisingEvents = false;
			try
			{
				if (!File.Exists(cfg.FullFile))
				{
					watcher.EnableRaisingEvents = true;
					return;
				}
				string[] lines = File.ReadAllLines(cfg.FullFile, Latin1);
				List<string> nonEmpty = new List<string>();
				foreach (var s in lines)
				{
					if (s.Trim() != "") 
						nonEmpty.Add(s);
				}
				string[] nonEmptyLines = nonEmpty.ToArray();
				if (nonEmptyLines.Length == 0)
				{
					watcher.EnableRaisingEvents = true;
					return;
				}
				// A file without the end signature as its last line is left alone until a later
				// change completes it.
				if (nonEmptyLines[nonEmptyLines.Length - 1] == cfg.EndSig)
				{
					File.Delete(cfg.FullFile);
					foreach (string s in nonEmptyLines)
					{
						// Lines starting with the signature are skipped.
						if (!s.StartsWith(cfg.EndSig)&& s.Trim()!= "")
						{
							string parameter = s;
							// For example, "\"D:\My Tools\run.exe\" -x" gives file "D:\My" and the
							// rest "Tools\run.exe\" -x". That file doesn't exist, so the loop
							// joins the next token, strips the quote to get "D:\My Tools\run.exe"
							// and leaves "-x" as the arguments.
							if (s.StartsWith("\"")) { parameter = parameter.Substring(1); }
							string file = parameter.Split(' ')[0];
							parameter = parameter.Substring(file.Length).Trim();
							if (file.EndsWith("\"")) 
							{
								file = file.Substring(0, file.Length - 1);
							}
							while ((!File.Exists(file)) && (parameter != ""))
							{
								file = file + " " + parameter.Split(' ')[0];
								if (file.EndsWith("\"")) 
								{
									file = file.Substring(0, file.Length - 1);
								}
								if (parameter.IndexOf(" ")> -1)
									parameter = parameter.Substring(parameter.IndexOf(" ")).Trim();
								else
									parameter = "";
							}
							// A line whose joined path never names an existing file is logged and
							// skipped.
							if (!File.Exists(file)) { Log(file+" not found"); continue; }
							try
							{
								using System.Diagnostics.Process proc = System.Diagnostics.Process.Start(file, parameter);
								// In serial mode each program must exit before the next line
								// starts. Otherwise all are launched at once.
								if (cfg.Serial) 
								{
									proc.WaitForExit();
								}
							}
							catch (Exception e)
							{
								PrintException(e);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				PrintException(e);
			}
			watcher.EnableRaisingEvents = true;
		}

		void Log(string msg)
		{
			// Stamps each entry with the UTC time, formatted by the default culture, and ends it
			// with a bare LF.
			File.AppendAllText(LogFileName, DateTime.Now.ToUniversalTime()+": " + msg + "\n");
		}
	}
}
