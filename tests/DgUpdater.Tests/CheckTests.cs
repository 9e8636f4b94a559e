using System;
using System.IO;
using Xunit;

namespace DgUpdater.Tests
{
	/// <summary>The usage text, the arguments and the part-file checks, before any device is needed.</summary>
	public class CheckTests : ProgramRun
	{
		[Fact]
		public void NoArgumentsPrintTheUsage()
		{
			Assert.Equal(Failure, RunProgram(""));
			Assert.StartsWith("DgUpdater Ver0.00.10" + NL +
				"Usage: DgUpdater.exe -f <filename> -f2 <filename2> -num <Divide Number> -us <Usage> -ip <IP Address>" + NL +
				"  <filename>:user prepare the file of <filename>_%02d.bin" + NL, Output);
		}

		[Theory]
		[InlineData("-num 2 -us 1 -ip 127.0.0.1")]
		[InlineData("-f fw -us 1 -ip 127.0.0.1")]
		[InlineData("-f fw -num 2 -ip 127.0.0.1")]
		[InlineData("-f fw -num two -us 1 -ip 127.0.0.1")]
		[InlineData("-f fw -num 0 -us 1 -ip 127.0.0.1")]
		[InlineData("-f fw -num 2 -us xy -ip 127.0.0.1")]
		[InlineData("-f fw -num 2 -us 1 -ip")]
		public void WrongArgumentsAreRefused(string arguments)
		{
			// The parts exist, so each refusal comes from the arguments alone: a missing -f, -us
			// or -num, a -num of "two" or 0, a -us of "xy", or an -ip with no value.
			WriteParts("fw", 2);
			Assert.Equal(Failure, RunProgram(arguments));
			Assert.Equal("Error: Update batch file is wrong." + NL, Output);
		}

		[Fact]
		public void UsageIsReadAsHexAndAMissingPartIsRefused()
		{
			WriteParts("fw", 2, usage: 0x10);
			File.Delete(PartPath("fw", 2));
			// "-us 10" is read as hex 16, which matches the 0x10 written into the headers; the
			// checks then stop at fw_02.bin, deleted above.
			Assert.Equal(Failure, RunProgram("-f fw -num 2 -us 10 -ip 127.0.0.1"));
			Assert.Contains("info:Usage ID              : 16" + NL, Output);
			Assert.Contains("info:  USAGE OK" + NL, Output);
			Assert.EndsWith("Error:Input file is not exist." + NL, Output);
		}

		[Fact]
		public void AValidSetPassesEveryCheckAndThenNeedsTheDevice()
		{
			WriteParts("fw", 2);
			Assert.Equal(Failure, RunProgram("-f fw -num 2 -us 1 -ip 127.0.0.1"));
			Assert.Equal(2, Count(Output, "info:  input file correct" + NL));
			Assert.Contains("info:IP Address            : 127.0.0.1" + NL, Output);
			Assert.Contains(NL + "info:Start:", Output);
			Assert.EndsWith("Error:Network connect error. Please check network setting." + NL, Output);
		}

		[Theory]
		[InlineData(143)] // usage
		[InlineData(181)] // part count
		[InlineData(187)] // checksum
		[InlineData(-1)] // size: one more data byte, a zero, which keeps the checksum
		public void AWrongHeaderIsRefused(int offset)
		{
			// Offsets 143, 181 and 187 are the low bytes of the usage, part-count and checksum
			// fields, so flipping bit 0 turns usage 1 into 0, count 2 into 3 and shifts the sum by
			// one. The added zero byte keeps the checksum but no longer fits 4 units of 16. Only
			// fw_02.bin is changed, so fw_01.bin alone passes.
			WriteParts("fw", 2);
			byte[] part = File.ReadAllBytes(PartPath("fw", 2));
			if (offset < 0)
			{
				Array.Resize(ref part, part.Length + 1);
			}
			else
			{
				part[offset] ^= 1;
			}
			File.WriteAllBytes(PartPath("fw", 2), part);
			Assert.Equal(Failure, RunProgram("-f fw -num 2 -us 1 -ip 127.0.0.1"));
			Assert.Equal(1, Count(Output, "info:  input file correct"));
			Assert.EndsWith("The file header is not valid." + NL, Output);
		}

		[Fact]
		public void AnEmptySeriesNameIsRefused()
		{
			// An empty series leaves the bytes from offset 72 zero.
			WriteParts("fw", 2, series: "");
			Assert.Equal(Failure, RunProgram("-f fw -num 2 -us 1 -ip 127.0.0.1"));
			Assert.EndsWith("Error:Get series name!" + NL, Output);
		}

		[Fact]
		public void TheSecondSetMustCarryUsage7()
		{
			// Both fw parts pass, then fwb_01.bin with usage 1 is refused; UpdateTests writes fwb
			// with usage 7 instead.
			WriteParts("fw", 2);
			WriteParts("fwb", 2, usage: 1);
			Assert.Equal(Failure, RunProgram("-f fw -f2 fwb -num 2 -us 1 -ip 127.0.0.1"));
			Assert.Equal(2, Count(Output, "info:  input file correct"));
			Assert.Contains("fwb_01.bin" + NL, Output);
			Assert.EndsWith("The file header is not valid." + NL, Output);
		}
	}
}
