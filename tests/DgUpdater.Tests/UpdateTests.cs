using System.IO;
using Xunit;

namespace DgUpdater.Tests
{
	/// <summary>The update run against the device stand-in in stubs/DeviceStub.</summary>
	public class UpdateTests : ProgramRun
	{
		[Fact]
		public void TheUpdateUploadsWritesAndDeletesEveryPart()
		{
			WriteParts("fw", 2);
			// A full update ends with exit code 1, and an empty rd0 shows the program removed each
			// part it uploaded.
			Assert.Equal(1, RunWithDevice("APP1", "-f fw -num 2 -us 1 -ip 127.0.0.1"));
			Assert.Contains(NL + "info:Success:", Output);
			AssertWritten("fw", 2);
			Assert.Empty(Directory.GetFiles(Path.Combine(DeviceFolder, "rd0")));
			Assert.Contains("login ABC_Mr6 ", DeviceOutput);
			Assert.Equal(2, Count(DeviceOutput, "write usage 1 "));
		}

		[Theory]
		[InlineData("APP1", "fw", 1)]
		[InlineData("APP2", "fwb", 7)]
		public void TheNextApplicationChoosesTheSet(string nextApp, string writtenSet, int usage)
		{
			WriteParts("fw", 2);
			WriteParts("fwb", 2, usage: 7);
			Assert.Equal(1, RunWithDevice(nextApp, "-f fw -f2 fwb -num 2 -us 1 -ip 127.0.0.1"));
			Assert.Contains("info:TELNET:Return Message: " + nextApp + ">" + NL, Output);
			AssertWritten(writtenSet, 2);
			Assert.Equal(2, Count(DeviceOutput, "write usage " + usage + " "));
		}

		[Fact]
		public void NoNextApplicationStopsTheUpdate()
		{
			WriteParts("fw", 2);
			WriteParts("fwb", 2, usage: 7);
			// An "ng" answer stops the run before any upgrade, so nothing reaches written.
			Assert.Equal(Failure, RunWithDevice("ng", "-f fw -f2 fwb -num 2 -us 1 -ip 127.0.0.1"));
			Assert.EndsWith("Error:GetNextApp failed." + NL, Output);
			Assert.Empty(Directory.GetFiles(Path.Combine(DeviceFolder, "written")));
		}

		private void AssertWritten(string name, int count)
		{
			for (int index = 1; index <= count; index++)
			{
				string written = Path.Combine(DeviceFolder, "written", string.Format("versionup_{0:00}.bin", index));
				Assert.Equal(File.ReadAllBytes(PartPath(name, index)), File.ReadAllBytes(written));
			}
		}
	}
}
