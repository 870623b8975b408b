/*
 * Loads the watcher's settings from a Latin-1 key=value file named after the executing assembly
 * plus ".config", looked up relative to the working directory. Construction does all the reading,
 * and IsInitialized reports whether both the watched directory and the file name were found.
 */
using System;
using System.Text;
using System.IO;
using static System.Text.Encoding;
using System.Reflection;

namespace NIStart
{
	class Config
	{
		/// <summary>
		/// Set only at the end of the constructor, when both the path and file keys were read.
		/// </summary>
		private bool _initialized = false;

		public bool IsInitialized 
		{ 
			get { return _initialized; } 
		}
		public string ConfigName { get; set; } = "";
		public string Path { get; set; } = "";
		/// <summary>
		/// For example, Path "D:\jobs" and FileName "run.txt" give "D:\jobs\run.txt" on Windows.
		/// </summary>
		public string FullFile { get { return Path + System.IO.Path.DirectorySeparatorChar + FileName; } }
		public string FileName { get; set; } = "";
		public string EndSig { get; set; } = "***";
		public bool Serial { get; set; }
		public string LogPath { get; set; } = "";
		public bool Visibility { get; set; }
		public Config() 
		{ 
			if (ConfigName == "") 
			{
				ConfigName = Assembly.GetExecutingAssembly().GetName().Name + ".config";
			}
			// A missing file or one with fewer than two lines leaves every default in place and
			// IsInitialized false.
			if (!File.Exists(ConfigName)) return;
			string[] lines = File.ReadAllLines(ConfigName, Latin1);
			if (lines.Length < 2) return;
			int initCount = 0;
			foreach (var line in lines)
			{
				string[] data = line.Split('=');
				// Keys are compared in lower case, and unknown keys are ignored.
				switch (data[0].ToLower())
				{
					case "path":
						Path = data[1];
						initCount++;
						break;
					case "file":
						FileName = data[1];
						initCount++;
						break;
					case "end":
						EndSig = data[1];
						break;
					case "logpath":
						LogPath = data[1];
						break;
					case "serial":
						// Accepts "1", "true", "wahr" or "yes" in any case, and any other value
						// leaves the flag false.
						if (data[1] == "1" || data[1].ToLower() == "true" || data[1].ToLower() == "wahr" || data[1].ToLower() == "yes")
						{
							Serial = true;
						}
						break;
					case "visibility":
						if (data[1] == "1" || data[1].ToLower() == "true" || data[1].ToLower() == "wahr" || data[1].ToLower() == "yes")
						{
							Visibility = true;
						}
						break;
				}
			}
			if (initCount == 2) 
			{ 
				_initialized = true;
			}
		}
	}
}
