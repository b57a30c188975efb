/*
 * Tests StartupBooster both as a form and as a running program. The form test reads the private
 * refresh timer by reflection and fires one tick to check that the single Mobilizer child is
 * replaced. The process tests record every process they start so Dispose can kill any still
 * running, and judge each run by exit code, output and Linux nice value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace RallaLia.PKM.StartupBooster.Tests
{
	public class StartupBoosterFormTests
	{
		[Fact]
		public void HoldsOneMobilizerAndRebuildsItOnTick()
		{
			using (StartupBooster booster = new StartupBooster())
			{
				Control first = (Control)Assert.Single(booster.Controls);
				Assert.Equal("RallaLia.PKM.Mobilizer.Mobilizer", first.GetType().FullName);
				Assert.Equal("Mobilizer", first.AccessibleName);

				// The timer is private, so it is read by reflection; renaming m_RefreshTimer
				// breaks this line.
				Timer timer = (Timer)typeof(StartupBooster).GetField("m_RefreshTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(booster);
				Assert.True(timer.Enabled);
				// 15 * 60 * 1000 is 900000 ms, one refresh every fifteen minutes.
				Assert.Equal(15 * 60 * 1000, timer.Interval);

				// Calling the protected OnTick raises Tick at once instead of waiting out the
				// interval.
				typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(timer, new object[] { EventArgs.Empty });
				Control second = (Control)Assert.Single(booster.Controls);
				Assert.NotSame(first, second);
				Assert.Equal("RallaLia.PKM.Mobilizer.Mobilizer", second.GetType().FullName);
				Assert.True(first.IsDisposed);
			}
		}
	}

	/// <summary>
	/// Starts the program as the README does; xunit runs these one after another.
	/// </summary>
	public class StartupBoosterProcessTests : IDisposable
	{
		private static readonly string Out = AppDomain.CurrentDomain.BaseDirectory;
		private const int Timeout = 20000;
		private readonly List<Process> m_Started = new List<Process>();

		private Process Start(string folder, string args, string monoOptions = "")
		{
			// The launcher gets the options, then the quoted exe path, then the program arguments;
			// empty options leave only a leading space.
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(folder, "StartupBooster"),
				monoOptions + " \"" + Path.Combine(folder, "StartupBooster.exe") + "\" " + args);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			Process process = Process.Start(info);
			m_Started.Add(process);
			return process;
		}

		private static void AssertEndsWithZero(Process process)
		{
			Assert.True(process.WaitForExit(Timeout));
			Assert.Equal(0, process.ExitCode);
		}

		public void Dispose()
		{
			foreach (Process process in m_Started)
				if (!process.HasExited)
					process.Kill();
		}

		[Fact]
		public void EndsSayingWhyWithoutTheMobilizerDll()
		{
			// A fresh folder holds only the launcher and exe, so the Mobilizer DLL cannot be found
			// there.
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			try
			{
				foreach (string name in new[] { "StartupBooster", "StartupBooster.exe" })
					File.Copy(Path.Combine(Out, name), Path.Combine(folder, name));
				Process process = Start(folder, "");
				AssertEndsWithZero(process);
				Assert.Contains("RallaLia.PKM.Mobilizer.dll", process.StandardError.ReadToEnd());
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void RunsOneCopyAtIdlePriorityUntilKilled()
		{
			Process first = Start(Out, "", "--trace=T:RallaLia.PKM.Mobilizer.Mobilizer");
			// Output is read on a task so the wait below stays bounded by Timeout even if no
			// matching line arrives.
			Task<bool> made = Task.Run(() =>
			{
				string line;
				while ((line = first.StandardOutput.ReadLine()) != null)
					if (line.Contains("ENTER: RallaLia.PKM.Mobilizer.Mobilizer:.ctor"))
						return true;
				return false;
			});
			Assert.True(made.Wait(Timeout) && made.Result);
			// Field 19 of /proc/<pid>/stat, index 18 after splitting on spaces, is the nice value;
			// 19 is the lowest priority.
			Assert.Equal("19", File.ReadAllText("/proc/" + first.Id + "/stat").Split(' ')[18]);

			// Later starts, plain or with status, must end with 0 while the first copy keeps
			// running.
			AssertEndsWithZero(Start(Out, ""));
			AssertEndsWithZero(Start(Out, "status"));
			Assert.False(first.HasExited);

			AssertEndsWithZero(Start(Out, "KILL"));
			Assert.True(first.WaitForExit(Timeout));
			AssertEndsWithZero(Start(Out, "kill"));
		}
	}
}
