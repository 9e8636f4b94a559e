/*
 * Runs one update. The arguments are parsed into a shared Common, and the program logs in to the
 * device over Telnet. Then, for each split file, it uploads the file over FTP, tells the device
 * over Telnet to apply it and deletes it from the server. Once created, the Telnet session is
 * disposed on every exit path; Main returns 1 on success and -1 on any failure.
 */
using System;
using System.Net.Sockets;

namespace DgUpdater
{
	class Program
	{
		private static int Main(string[] args)
		{
			Common cmn = new Common();
			InputAnalyzer inputAnalyzer = new InputAnalyzer(args);
			// A false result here ends the run before any network activity.
			if(!inputAnalyzer.Exec(ref cmn))
			{
				return -1;
			}
			
			System.Console.WriteLine("info:Start:" + DateTime.Now.ToLongTimeString());
			Telnet telnet = new Telnet(cmn);
			if(!telnet.Connect())
			{
				telnet.Dispose();
				return -1;
			}
			
			bool isSuccessExecUpdate = ExecUpdate(cmn, telnet);
			telnet.Dispose();
			if(!isSuccessExecUpdate)
			{
				return -1;
			}
			
			System.Console.WriteLine("info:Success:" + DateTime.Now.ToLongTimeString());
			return 1;
		}
	
		private static bool ExecUpdate(Common cmn, Telnet telnet)
		{
			Ftp ftp = new Ftp(cmn);
			string serverFolderUrl = "ftp://" + cmn.IpAddress + "/rd0/";
			
			
			//TELNETで、動作中のアプリケーションが何であるかを取得する
			if(cmn.UsageCode == Common.USAGE_CODE_APP1 &&
				cmn.MasterFilename2 != "")
			{
				System.Console.WriteLine("info:TELNET:get next application");
				NextApp nextApp = NextApp.None;
				bool isAppSetTarget = telnet.SendGetNextApplicationCommand(ref nextApp);
				if(isAppSetTarget && nextApp != NextApp.None)
				{
					if(nextApp == NextApp.APP2)
					{
						//対象がAPP2ならばUsageCodeを７へ
						cmn.UsageCode = Common.USAGE_CODE_APP2;
						cmn.MasterFilename = cmn.MasterFilename2;
					}
				}
				else
				{
					System.Console.WriteLine("Error:GetNextApp failed.");
					return false;
				}
			}
			
			
			// Parts run from 1 to FileDivideMax. With 0, nothing is sent and the update counts as
			// successful.
			for(int i=1; i<=cmn.FileDivideMax; i++)
			{
				string localFile = cmn.GetDivideFilename(i);
				// The server name always follows the pattern "versionup_NN.bin" in /rd0/, whatever
				// the local name is; part 2, for example, goes to ".../rd0/versionup_02.bin".
				string serverFile = serverFolderUrl + "versionup_" + string.Format("{0:00}", i) + ".bin";
				
				System.Console.WriteLine("info:updating:ftp upload start! (count={0})", i.ToString());
				System.Console.WriteLine("info:updating:  local :" + localFile);
				System.Console.WriteLine("info:updating:  upload:" + serverFile);
				
				//FTPサーバーへ分割ファイルをアップロード
				
				if(!ftp.Upload(localFile, serverFile))
				{
					return false;
				}
				System.Console.WriteLine("info:updating:upload ok");
				
				
				//このサーバーからファイルダウンロード
				//実行
				System.Console.WriteLine("info:updating:start writing");
				bool isWriteOk = telnet.SendUpdateCommand();
				if(isWriteOk)
				{
					System.Console.WriteLine("info:updating:write ok");
				}
				
				
				//FTPサーバーへ入る
				//アップロードした分割ファイルを削除
				System.Console.WriteLine("info:updating:ftp delete");
				// The uploaded part is deleted even when the write failed, so the write result is
				// checked only afterwards. A failed delete ends the run first.
				if(!ftp.Delete(serverFile))
				{
					return false;
				}
				System.Console.WriteLine("info:updating:delete ok");
				
				
				if(!isWriteOk)
				{
					return false;
				}
			}
			return true;
		}
	}
}
