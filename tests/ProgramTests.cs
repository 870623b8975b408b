/*
 * End-to-end tests of the built NIStart program, one Run per test. Run makes a temp folder holding
 * a watched subfolder and a folder with a space for shell-script programs, writes NIStart.config
 * there, starts the program and collects its terminal output. Tests then write trigger files and
 * poll with WaitFor until out.txt or the output shows the result, then check the daily log.
 * Dispose kills the process tree before deleting the folder.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

// Each test starts the built program under script (Console.ReadKey needs a terminal)
// in a temp folder with its own NIStart.config.
public class ProgramTests
{
	sealed class Run : IDisposable
	{
		/// <summary>
		/// The folder name ends in a space, so every path handed to the program contains one.
		/// </summary>
		public readonly string Dir = Directory.CreateTempSubdirectory("nis ").FullName;
		public string Watch { get { return Path.Combine(Dir, "w"); } }
		public string Trigger { get { return Path.Combine(Watch, "go.txt"); } }
		/// <summary>
		/// The smallest working config: the watched folder and the trigger file name.
		/// </summary>
		public string Basic { get { return "path=" + Watch + "\nfile=go.txt\n"; } }
		public Process? Proc;
		readonly StringBuilder output = new StringBuilder();

		public Run()
		{
			Directory.CreateDirectory(Watch);
			Directory.CreateDirectory(Path.Combine(Dir, "my dir"));
		}

		// A program in a folder with a space; it appends its name and parameters to out.txt.
		public string Prog(string name, string before = "")
		{
			string file = Path.Combine(Dir, "my dir", name);
			// out.txt is a relative path, so it lands in the working directory the script
			// inherits; Out reads it from Dir.
			File.WriteAllText(file, "#!/bin/sh\n" + before + "echo " + name + " \"$@\" >> out.txt\n");
			// Sets rwxr-xr-x so the script can be executed.
			File.SetUnixFileMode(file, (UnixFileMode)0b111_101_101);
			return file;
		}

		public void Start(string config)
		{
			File.WriteAllText(Path.Combine(Dir, "NIStart.config"), config);
			string dll = Path.Combine(AppContext.BaseDirectory, "NIStart.dll");
			// script runs dotnet in a pseudo-terminal, is quiet (-q), returns the child's exit
			// code (-e) and writes its typescript to /dev/null.
			ProcessStartInfo info = new ProcessStartInfo("script", new[] { "-qec", "dotnet \"" + dll + "\"", "/dev/null" });
			info.WorkingDirectory = Dir;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			Proc = Process.Start(info)!;
			// The handler runs on another thread while tests read Output, hence the lock; the
			// final null Data adds an empty line.
			Proc.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			Proc.BeginOutputReadLine();
		}

		public string Output { get { lock (output) return output.ToString(); } }
		public string Out { get { string f = Path.Combine(Dir, "out.txt"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }
		public string Log(string dir) { return File.ReadAllText(Path.Combine(dir, "NIS" + DateTime.Now.ToString("yyyyMMdd") + ".log")); }

		public void WaitFor(Func<bool> done)
		{
			// Polls about every 100 ms for up to about 20 seconds. The assert then shows the
			// program's output if the condition never held.
			for (int i = 0; i < 200 && !done(); i++)
				Thread.Sleep(100);
			Assert.True(done(), Output);
		}

		public void Dispose()
		{
			// Kill(true) ends both script and the dotnet child, so no process still holds files
			// when the folder is deleted.
			Proc?.Kill(true);
			Proc?.WaitForExit();
			Directory.Delete(Dir, true);
		}
	}

	[Fact]
	public void EveryConfigKeyIsReadAndATriggerThereAtStartRuns()
	{
		using Run run = new Run();
		string logs = Directory.CreateDirectory(Path.Combine(run.Dir, "logs")).FullName;
		// A program line, a blank line, a missing path and the configured end line. Only "a"
		// should run, and the missing path should be logged.
		File.WriteAllText(run.Trigger, run.Prog("a") + "\n\n" + run.Dir + "/missing\nEND\n");
		// With visibility set this way, the program is expected not to print ShowWindow.
		run.Start(run.Basic + "end=END\nlogpath=" + logs + "\nvisibility=wahr\n");
		run.WaitFor(() => run.Out == "a\n" && run.Output.Contains("Watch started"));
		Assert.False(File.Exists(run.Trigger));
		Assert.Contains(run.Dir + "/missing not found", run.Log(logs));
		Assert.DoesNotContain("ShowWindow", run.Output);
	}

	[Theory]
	[InlineData("file=go.txt")]
	[InlineData("path=/tmp\nend=***")]
	public void IncompleteConfigGivesConfigFehler(string config)
	{
		using Run run = new Run();
		run.Start(config);
		run.WaitFor(() => run.Output.Contains("Config Fehler."));
		Assert.Contains("Config Fehler.", run.Log(run.Dir));
		Assert.DoesNotContain("Watch started", run.Output);
	}

	[Fact]
	public void TriggerCreatedWhileWatchingRunsEachProgramPastOneThatFailsAndLogsTheMissingOne()
	{
		using Run run = new Run();
		run.Start(run.Basic);
		run.WaitFor(() => run.Output.Contains("Watch started"));
		string tmp = Path.Combine(run.Dir, "go.tmp");
		// The config file itself comes first as a program that cannot run; a and b must still run.
		// The file is written under another name, then moved, so the trigger appears complete at
		// once.
		File.WriteAllText(tmp, run.Dir + "/NIStart.config\n\"" + run.Prog("a") + "\"\n" + run.Prog("b") + " x y\n" + run.Dir + "/missing\n***\n");
		File.Move(tmp, run.Trigger);
		run.WaitFor(() => run.Out.Split('\n').Length == 3 && run.Output.Contains("Created: " + run.Trigger));
		// Programs may finish in any order, so lines are sorted; the trailing newline yields the
		// empty entry.
		Assert.Equal(new[] { "", "a", "b x y" }, run.Out.Split('\n').Order());
		Assert.False(File.Exists(run.Trigger));
		Assert.Contains("Created: " + run.Trigger, run.Log(run.Dir));
		Assert.Contains(run.Dir + "/missing not found", run.Log(run.Dir));
	}

	[Fact]
	public void TriggerWithoutEndLineIsLeftAloneUntilChanged()
	{
		using Run run = new Run();
		File.WriteAllText(run.Trigger, run.Prog("a") + "\n");
		run.Start(run.Basic);
		run.WaitFor(() => run.Output.Contains("Watch started"));
		// Gives the program time to act wrongly before checking that it left the file alone.
		Thread.Sleep(500);
		Assert.True(File.Exists(run.Trigger));
		Assert.Equal("", run.Out);
		File.AppendAllText(run.Trigger, "***\n");
		run.WaitFor(() => run.Out == "a\n" && run.Output.Contains("Changed: " + run.Trigger));
		Assert.Contains("Changed: " + run.Trigger, run.Log(run.Dir));
	}

	[Fact]
	public void SerialWaitsForEachProgram()
	{
		using Run run = new Run();
		File.WriteAllText(run.Trigger, run.Prog("a", "sleep 1\n") + "\n" + run.Prog("b") + "\n***\n");
		run.Start(run.Basic + "serial=1\n");
		// Four characters means both lines are written. Since a sleeps 1 second, b would come
		// first if serial did not wait.
		run.WaitFor(() => run.Out.Length == 4);
		Assert.Equal("a\nb\n", run.Out);
	}

	[Fact]
	public void LogsOlderThan30DaysAreDeleted()
	{
		using Run run = new Run();
		string old = Path.Combine(run.Dir, "old.log");
		string recent = Path.Combine(run.Dir, "recent.log");
		File.WriteAllText(old, "");
		File.WriteAllText(recent, "");
		// 31 and 29 days sit on either side of the 30-day limit. Logs default to the working
		// folder.
		File.SetCreationTime(old, DateTime.Now.AddDays(-31));
		File.SetCreationTime(recent, DateTime.Now.AddDays(-29));
		run.Start(run.Basic);
		run.WaitFor(() => !File.Exists(old));
		Assert.True(File.Exists(recent));
	}

	[Fact]
	public void RenamedAndDeletedAreReported()
	{
		using Run run = new Run();
		run.Start(run.Basic);
		run.WaitFor(() => run.Output.Contains("Watch started"));
		string other = Path.Combine(run.Watch, "other.txt");
		File.WriteAllText(other, "");
		File.Move(other, run.Trigger);
		run.WaitFor(() => run.Output.Contains("    New: " + run.Trigger));
		Assert.Contains("    Old: " + other, run.Output);
		File.Delete(run.Trigger);
		run.WaitFor(() => run.Output.Contains("Deleted: " + run.Trigger));
		Assert.Contains("Deleted: " + run.Trigger, run.Log(run.Dir));
	}

	[Fact]
	public void ConsoleWindowIsHiddenAndCtrlCEndsTheWatch()
	{
		using Run run = new Run();
		run.Start(run.Basic);
		run.WaitFor(() => run.Output.Contains("Watch started"));
		Assert.Contains("ShowWindow(0)", run.Output);
		// Ctrl+C written to the pseudo-terminal becomes an interrupt for the program.
		run.Proc!.StandardInput.Write("\x03");
		Assert.True(run.Proc.WaitForExit(10000));
	}
}
