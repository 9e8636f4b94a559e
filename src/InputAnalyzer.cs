/*
 * Validates command-line options and the divided update files they name before anything else uses
 * them. Exec runs three steps in order: no arguments prints usage, then analyzeInput fills the
 * shared Common object, then checkFileExist opens each divided file and checks its binary header.
 * Every check reports problems on the console and returns false, and Exec stops at the first
 * failing step. The file checks depend on analyzeInput having already turned the master filenames
 * into current-directory paths.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;

namespace DgUpdater
{
    class InputAnalyzer
    {
        /// <summary>
        /// Kept from construction and read only by Exec.
        /// </summary>
        private readonly string[] args;

        internal InputAnalyzer(string[] args)
        {
            this.args = args;
        }

        internal bool Exec(ref Common cmn)
        {
            if (args.Length == 0)
            {
                printUsage(cmn.SOFTWARE_VERSION);
                return false;
            }

            // Parsing must finish first, because checkFileExist needs FileDivideMax, UsageCode and
            // the full paths that analyzeInput builds.
            if (false == analyzeInput(args, ref cmn))
            {
                return false;
            }

            if(false == checkFileExist(cmn))
            {
                return false;
            }

            return true;
        }



        /**********************************************/
        /** Print usage.                             **/
        /**********************************************/
        private void printUsage(string version)
        {
            Console.WriteLine("DgUpdater Ver" + version);
            Console.WriteLine("Usage: DgUpdater.exe -f <filename> -f2 <filename2> -num <Divide Number> -us <Usage> -ip <IP Address>");
            Console.WriteLine("  <filename>:user prepare the file of <filename>_%02d.bin");
            Console.WriteLine("  <filename2>:user prepare the file of <filename2>_%02d.bin");
            Console.WriteLine("  <Divide Number>:numeric value");
            Console.WriteLine("  <Usage>:usage id");
            Console.WriteLine("  <IP Address>:a1.a2.a3.a4 (decimal)");
        }

        /**********************************************/
        /** Analyze the input.                       **/
        /**********************************************/
        private bool analyzeInput(string[] args, ref Common cmn)
        {
            // Only -f, -num and -us are required; -f2 and -ip are optional.
            bool isMasterFilenameInput = false;
            bool isFileDivideMaxInput = false;
            bool isUsageCodeInput = false;

            for (int i = 0; i < args.Length; i++)
            {
                // IndexOf(...) == 0 is a starts-with test, so "-f2" is checked before "-f", which
                // would also match it. Any other argument starting with "-f" is taken as -f, and
                // unrecognised arguments are skipped.
                if (args[i].IndexOf("-f2") == 0)
                {
                    i++;
                    // A trailing flag with no value ends the scan, and the required-flag check
                    // below reports it. For -ip the error is reported at once.
                    if (i >= args.Length)
                    {
                        break;
                    }
                    cmn.MasterFilename2 = args[i];
                }
                else if (args[i].IndexOf("-f") == 0)
                {
                    /** Get master file path.  **/
                    i++;
                    if (i >= args.Length)
                    {
                        break;
                    }
                    cmn.MasterFilename = args[i];
                    isMasterFilenameInput = true;
                }
                else if (args[i].IndexOf("-num") == 0)
                {
                    /** Get Divide max. **/
                    i++;
                    if (i >= args.Length)
                    {
                        break;
                    }

                    // On a parse failure TryParse leaves zero in cmn.FileDivideMax before the
                    // method returns false.
                    if (false == int.TryParse(args[i], out cmn.FileDivideMax))
                    {
                        Console.WriteLine("Error: Update batch file is wrong.");
                        return false;
                    }

                    // Zero or fewer parts are rejected because the file loops would then check nothing.
                    if (0 >= cmn.FileDivideMax)
                    {
                        Console.WriteLine("Error: Update batch file is wrong.");
                        return false;
                    }

                    isFileDivideMaxInput = true;
                }
                else if (args[i].IndexOf("-us") == 0)
                {
                    /** Get usage id.  **/
                    i++;
                    if (i >= args.Length)
                    {
                        break;
                    }

                    // The usage id is read as hexadecimal, so "-us 10" gives 16, which the info
                    // line below prints in decimal.
                    if (false == uint.TryParse(args[i], System.Globalization.NumberStyles.HexNumber, new CultureInfo("en-US"), out cmn.UsageCode))
                    {
                        Console.WriteLine("Error: Update batch file is wrong.");
                        return false;
                    }
                    isUsageCodeInput = true;
                }
                else if (args[i].IndexOf("-ip") == 0)
                {
                    /** Get IP address.  **/
                    i++;
                    if (i >= args.Length)
                    {
                        Console.WriteLine("Error: Update batch file is wrong.");
                        return false;
                    }
                    cmn.IpAddress = args[i];
                }
            }

            /** Check the necessary parameter is input.  **/
            bool ret = true;

            // One generic message covers every missing required option, and the paths below are
            // built only when all are present.
            if (false == isMasterFilenameInput || false == isFileDivideMaxInput || false == isUsageCodeInput)
            {
                Console.WriteLine("Error: Update batch file is wrong.");
                ret = false;
            }

            /** Print infromation. **/
            if (ret == true)
            {
                Console.WriteLine("info:Master filename       : " + cmn.MasterFilename + "_XX.bin");
                // The second file set is considered only for USAGE_CODE_APP1 with a non-empty
                // name. The same condition in checkFileExist decides whether that set is checked.
                if (cmn.UsageCode == Common.USAGE_CODE_APP1 && cmn.MasterFilename2 != "")
                {
                    Console.WriteLine("info:Master filename 2     : " + cmn.MasterFilename2 + "_XX.bin");
                    cmn.MasterFilename2 = Directory.GetCurrentDirectory() + "\\" + cmn.MasterFilename2;
                }
                Console.WriteLine("info:Number of divided file: " + cmn.FileDivideMax.ToString());
                Console.WriteLine("info:Usage ID              : " + cmn.UsageCode.ToString());
                Console.WriteLine("info:IP Address            : " + cmn.IpAddress);

                // The name is joined to the working directory with a backslash. GetDivideFilename
                // later builds each part's name from this.
                cmn.MasterFilename = Directory.GetCurrentDirectory() + "\\" + cmn.MasterFilename;
            }

            return ret;
        }

        /// <summary>
        /// Checks parts 1 through FileDivideMax, counting from 1 and including the last. It stops
        /// at the first part that is missing or has an invalid header, so later parts are not
        /// checked.
        /// </summary>
        private bool checkFileExist(Common cmn)
        {
            /** Check the input file exist. **/
            for (int i = 1; i <= cmn.FileDivideMax; i++)
            {
                string filename = cmn.GetDivideFilename(i);

                Console.WriteLine("info:check input file:" + filename);

                if (File.Exists(filename) == false)
                {
                    Console.WriteLine("Error:Input file is not exist.");
                    return false;
                }
                
                if (false == checkFileProperation(filename, cmn))
                {
                    return false;
                }

                Console.WriteLine("info:  input file correct");
                Console.WriteLine("");
            }

            // The second set uses the same part count as the first and goes through
            // checkFileProperation2.
            if (cmn.UsageCode == Common.USAGE_CODE_APP1 && cmn.MasterFilename2 != "")
            {
                for (int i = 1; i <= cmn.FileDivideMax; i++)
                {
                    string filename = cmn.GetDivideFilename2(i);

                    Console.WriteLine("info:check input file:" + filename);

                    if (File.Exists(filename) == false)
                    {
                        Console.WriteLine("Error:Input file2 is not exist.");
                        return false;
                    }

                    if (false == checkFileProperation2(filename, cmn))
                    {
                        return false;
                    }

                    Console.WriteLine("info:  input file2 correct");
                    Console.WriteLine("");
                }
            }

            return true;
        }

        /// <summary>
        /// Header layout, with offsets from the start of the file: 64 unchecked bytes, 8 reserved,
        /// a series name of up to 24 bytes ending at 96, header type at 96, contents size at 102,
        /// count at 104, usage id at 140, version at 144, content number at 180 and checksum at
        /// 184. The payload starts at 188. Numbers are big-endian. After the length check, failures
        /// only clear ret, so all info lines still print before the one error message.
        /// </summary>
        private bool checkFileProperation(string localFile, Common cmn)
        {
            byte[] bs = null;
            // A failed load returns false at once with nothing printed here.
            if (false == cmn.LoadFile(localFile, out bs))
            {
                return false;
            }

            Console.WriteLine("info:  file size:" + bs.Length.ToString());

            /** Check the file header.  **/
            uint offset = 64;

            bool ret = true;

            uint fileSize = 0;
            uint contentsSize = 0; /* Divide data size */

            // Reserve
            offset += 8;

            /** Get and check the series name. **/
            try
            {
                // The name ends at the first zero byte or after 24 bytes. A file too short for
                // this scan throws IndexOutOfRangeException, which the catch reports as a
                // series-name error.
                int i = 0;
                for (; i < 24; i++)
                {
                    if (bs[offset + i] == 0)
                    {
                        break;
                    }
                }
                // An empty name, when byte 72 is zero, is turned into the same series-name error.
                if (i == 0) throw new Exception();
                string seriesName = Encoding.ASCII.GetString(bs, (int)offset, i);
                // Each checked part stores its name in cmn, so the value left there comes from the
                // last part checked.
                cmn.SetSeriesName(seriesName);
                offset += 24;

                Console.WriteLine("info:  SeriesName:" + seriesName);
            }
            catch (Exception)
            {
                Console.WriteLine("Error:Get series name!");
                return false;
            }

            // The header fields below end at byte 188.
            if (bs.Length < 188)
            {
                Console.WriteLine("The file header is not valid.");
                return false;
            }

            // Header type
            uint headerType = (uint)(bs[offset] & 0xFF) << 8 |
                               (uint)(bs[offset + 1] & 0xFF);
            // The header type is only printed, never compared.
            offset += 2;
            Console.WriteLine("info:  HeaderType:0x" + headerType.ToString("X"));

            // Reserve
            offset += 2;

            // Reserve
            offset += 2;

            // Contents size
            contentsSize = (uint)(bs[offset] & 0xFF) << 8 |
                           (uint)(bs[offset + 1] & 0xFF);
            offset += 2;

            // This 32-bit field is multiplied by the contents size to give the expected payload
            // length. For example, a contents size of 0x0010 and a value of 0x00000100 give 4096
            // bytes. The uint product wraps on overflow.
            fileSize = (uint)(bs[offset] & 0xFF) << 24 |
                       (uint)(bs[offset + 1] & 0xFF) << 16 |
                       (uint)(bs[offset + 2] & 0xFF) <<  8 |
                       (uint)(bs[offset + 3] & 0xFF);
            offset += 4;

            // Calculate total file size.
            fileSize = fileSize * contentsSize;

            // Reserve
            offset += 32;

            // Usage ID
            uint usageNum = (uint)(bs[offset] & 0xFF) << 24 |
                            (uint)(bs[offset + 1] & 0xFF) << 16 |
                            (uint)(bs[offset + 2] & 0xFF) <<  8 |
                            (uint)(bs[offset + 3] & 0xFF);
            offset += 4;

            // A usage mismatch prints no specific message, only the final "not valid" line.
            if (cmn.UsageCode != usageNum)
            {
                ret = false;
            }
            else
            {
                Console.WriteLine("info:  USAGE OK");
            }

            // Version
            try
            {
                // All 32 bytes are printed as they are, including any zero padding.
                string version = Encoding.ASCII.GetString(bs, (int)offset, 32);
                Console.WriteLine("info:  Version=" + version);
            }
            catch (Exception)
            {
                ret = false;
            }
            offset += 32;

            // Series
            offset += 1;

            // Country
            offset += 1;

            // Reserve
            offset += 2;

            // Content number.
            uint contentNum = (uint)(bs[offset] & 0xFF) << 8 |
                              (uint)(bs[offset + 1] & 0xFF);
            offset += 2;
            // The header's part count must equal the -num value given on the command line.
            if (contentNum != (uint)cmn.FileDivideMax)
            {
                ret = false;
            }
            else
            {
                Console.WriteLine("info:  Number of content OK");
            }

            // Reserve
            offset += 2;

            /** Verify the file header. **/
            if (false == varifyChecksum(bs, ref offset))
            {
                // The checksum call also moves offset past its 4 bytes, so offset is 188 when the
                // size check below runs.
                ret = false;
            }

            // Compares the expected length with the bytes after the header. For example, a
            // 4284-byte file gives 4284 - 188 = 4096.
            if (fileSize != (uint)bs.Length - offset)
            {
                ret = false;
            }
            else
            {
                Console.WriteLine("info:  Content Size OK");
            }

            if (false == ret)
            {
                Console.WriteLine("The file header is not valid.");
            }

            return ret;
        }

        private bool checkFileProperation2(string localFile, Common cmn)
        {
            // 一時的にUsageIDを7に変更
            uint backupUsage = cmn.UsageCode;
            // checkFileProperation compares the header against cmn.UsageCode, so the second set is
            // checked against USAGE_CODE_APP2. The original code is put back afterwards, so later
            // checks and callers see the command-line value.
            cmn.UsageCode = Common.USAGE_CODE_APP2;
            bool ret = checkFileProperation(localFile, cmn);

            // UsageIDを変更から元に戻す
            cmn.UsageCode = backupUsage;

            return ret;
        }

        private bool varifyChecksum(byte[] bs, ref uint offset)
        {
            // The stored checksum is read big-endian. The ref offset moves past it, which lets the
            // caller find the start of the payload.
            uint fileChecksum = (uint)(bs[offset] & 0xFF) << 24 |
                                       (uint)(bs[offset + 1] & 0xFF) << 16 |
                                       (uint)(bs[offset + 2] & 0xFF) << 8 |
                                       (uint)(bs[offset + 3] & 0xFF);
            offset += 4;

            uint dataChecksum = 0;
            // Sums every byte after the checksum field into a uint that wraps, so payload bytes
            // 0x01 and 0xFF give 0x100. Header bytes are not included in the sum.
            for (uint i = offset; i < (uint)bs.Length; i++)
            {
                dataChecksum += (uint)(bs[i] & 0xFF);
            }

            if (fileChecksum != dataChecksum)
            {
                return false;
            }

            Console.WriteLine("info:  CheckSum OK");
            return true;
        }
    }
}
