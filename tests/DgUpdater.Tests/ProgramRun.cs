using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The device stand-in listens on the fixed ports 21 and 23, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DgUpdater.Tests
{
	/// <summary>
	/// Each test gets a working folder of its own, writes part files into it and runs the built
	/// DgUpdater.exe there under Mono with MONO_IOMAP=all, as its users do.
	/// </summary>
	public abstract class ProgramRun : IDisposable
	{
		// Mono reports the program's exit code -1 as 255.
		protected const int Failure = 255;
		protected static readonly string NL = Environment.NewLine;
		private static readonly string Root = FindRoot();

		protected readonly string Folder = Directory.CreateDirectory(
			Path.Combine(Path.GetTempPath(), "dgupdater-" + Guid.NewGuid().ToString("N"))).FullName;

		protected string Output { get; private set; }
		protected string DeviceOutput { get; private set; }
		protected string DeviceFolder { get { return Path.Combine(Folder, "device"); } }

		public void Dispose()
		{
			Directory.Delete(Folder, true);
		}

		/// <summary>
		/// Writes the parts name_01.bin … with the header that InputAnalyzer.checkFileProperation
		/// reads and 4 units of 16 data bytes, which differ with the name and the part.
		/// </summary>
		protected void WriteParts(string name, int count, uint usage = 1, string series = "abc")
		{
			for (int index = 1; index <= count; index++)
			{
				byte[] part = new byte[188 + 4 * 16];
				Encoding.ASCII.GetBytes(series).CopyTo(part, 72);
				part[97] = 1; // header type
				PutBigEndian(part, 102, 16, 2); // unit size
				PutBigEndian(part, 104, 4, 4); // unit count
				PutBigEndian(part, 140, usage, 4);
				Encoding.ASCII.GetBytes("1.00").CopyTo(part, 144); // version
				PutBigEndian(part, 180, (uint)count, 2);
				uint sum = 0;
				for (int i = 188; i < part.Length; i++)
				{
					part[i] = (byte)(i * index + 7 * name.Length);
					sum += part[i];
				}
				PutBigEndian(part, 184, sum, 4); // checksum
				File.WriteAllBytes(PartPath(name, index), part);
			}
		}

		protected string PartPath(string name, int index)
		{
			return Path.Combine(Folder, string.Format("{0}_{1:00}.bin", name, index));
		}

		protected static int Count(string text, string piece)
		{
			return Regex.Matches(text, Regex.Escape(piece)).Count;
		}

		/// <summary>Runs the program in Folder; its output goes to Output.</summary>
		protected int RunProgram(string arguments)
		{
			var start = StartInfo("mono", Quote(Path.Combine(Root, "src", "bin", "Debug", "net48", "DgUpdater.exe")) + " " + arguments);
			start.WorkingDirectory = Folder;
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process process = Process.Start(start))
			{
				var output = process.StandardOutput.ReadToEndAsync();
				if (!process.WaitForExit(60000))
				{
					process.Kill();
					throw new TimeoutException("DgUpdater did not end: " + output.Result);
				}
				Output = output.Result;
				return process.ExitCode;
			}
		}

		/// <summary>
		/// Runs the program while the device stand-in serves DeviceFolder and answers
		/// get_next_application with nextApp; what the stand-in printed goes to DeviceOutput.
		/// </summary>
		protected int RunWithDevice(string nextApp, string arguments)
		{
			string stub = Path.Combine(Root, "stubs", "DeviceStub", "bin", "Debug", "net10.0", "DeviceStub.dll");
			var output = new StringBuilder();
			var ready = new ManualResetEvent(false);
			using (var device = new Process { StartInfo = StartInfo("dotnet", Quote(stub) + " " + Quote(DeviceFolder) + " " + nextApp) })
			{
				device.OutputDataReceived += (sender, line) =>
				{
					lock (output) output.AppendLine(line.Data);
					if (line.Data != null && line.Data.StartsWith("ready")) ready.Set();
				};
				device.Start();
				device.BeginOutputReadLine();
				try
				{
					Assert.True(ready.WaitOne(30000), "the stand-in did not start");
					return RunProgram(arguments);
				}
				finally
				{
					// A stand-in that ended by itself (a port in use) is not killed, so its own failure is reported.
					if (!device.HasExited) device.Kill();
					device.WaitForExit();
					lock (output) DeviceOutput = output.ToString();
				}
			}
		}

		private static ProcessStartInfo StartInfo(string file, string arguments)
		{
			return new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
		}

		private static string Quote(string path)
		{
			return "\"" + path + "\"";
		}

		private static void PutBigEndian(byte[] bytes, int offset, uint value, int length)
		{
			for (int i = offset + length - 1; i >= offset; i--, value >>= 8)
			{
				bytes[i] = (byte)value;
			}
		}

		private static string FindRoot()
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(folder, "DgUpdater.slnx")))
			{
				folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
			}
			return folder;
		}
	}
}
