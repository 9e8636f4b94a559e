/*
 * Holds the settings shared by one updater run: the device address, the split-file naming, the
 * usage code sent with each update and two login pairs derived from one series name. Every other
 * class reads this single object, and both login pairs stay null until SetSeriesName runs.
 */
using System;
using System.IO;

namespace DgUpdater
{
	class Common
	{
		public const uint USAGE_CODE_APP1 = 1;
		public const uint USAGE_CODE_APP2 = 7;	
		
		public int FileDivideMax = 0;
		public uint UsageCode = 0;

		public readonly string SOFTWARE_VERSION = "0.00.10";
		public readonly int TCP_PORT_NUMBER = 23;
		public string IpAddress  = "192.168.0.1";
		public string MasterFilename = "";
		public string MasterFilename2 = "";
		public UserInfo UserInfoMR6 = new UserInfo("Mr6");
		public UserInfo UserInfoFTP = new UserInfo("FTP");

		/// <summary>
		/// Reads the whole file into bs with one Read call. On any exception bs is null and false
		/// is returned after a console message.
		/// </summary>
		public bool LoadFile(string localFile, out byte[] bs)
		{
			FileStream fs = null;
			try
			{
				fs = new FileStream(localFile, FileMode.Open, FileAccess.Read);
				bs = new byte[fs.Length];
				fs.Read(bs, 0, bs.Length);
			}
			catch(Exception)
			{
				System.Console.WriteLine("Error:Loading file failed.");
				bs = null;
				return false;
			}
			finally
			{
				if(fs != null)
				{ fs.Dispose(); }
			}
			return true;
		}
		
		public string GetDivideFilename(int num)
		{
			// The part number is padded to two digits, so MasterFilename "fw" and num 3 give
			// "fw_03.bin", while num 100 gives "fw_100.bin".
			return MasterFilename + "_"+ string.Format("{0:00}", num) + ".bin";
		}
		
		public string GetDivideFilename2(int num)
		{
			return MasterFilename2 + "_"+ string.Format("{0:00}", num) + ".bin";
		}
		
		public void SetSeriesName(string series)
		{
			// The name is upper-cased once here, so both user names and the passwords derived from
			// them share the same case.
			series = series.ToUpper();
			UserInfoMR6.SetSeriesName(series);
			UserInfoFTP.SetSeriesName(series);
		}
	}
}
