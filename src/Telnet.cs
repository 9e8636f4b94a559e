/*
 * Talks to the device's Telnet shell through a TcpClient. Connect opens the socket and logs in
 * with the Mr6 login pair. After that, SendUpdateCommand and SendGetNextApplicationCommand each
 * send one CR-terminated line and keep reading until a known prompt text appears. Received bytes
 * pile up from the start of one buffer, so a reply split over several reads is still found. The
 * command methods use the stream that Connect sets, so Connect must succeed first.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DgUpdater
{
	/// <summary>
	/// アプリケーション選択で、実行後すぐに再起動する場合の選択結果
	/// </summary>
	enum NextApp
	{
		APP1,
		APP2,
		/// <summary>
		/// Stands for an "ng&gt;" reply or a failed exchange.
		/// </summary>
		None
	}
	
	/// <summary>
	/// 通信コネクタ
	/// </summary>
	class Telnet : TcpClient
	{
		/// <summary>
		/// Size of every send and receive buffer; each reply is collected within one buffer of this
		/// size.
		/// </summary>
		private const int TCP_BUFFER_SIZE = 4096;
		
		private readonly Common cmn = null;
		/// <summary>
		/// Set by Connect once the socket is open, and null before that.
		/// </summary>
		private NetworkStream stream = null;
		
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public Telnet(Common cmn) : base()
		{
			this.cmn = cmn;
		}
		
		/// <summary>
		/// 後処理
		/// </summary>
		public new void Dispose()
		{
			if(stream != null)
			{
				stream.Close();
			}
			
			Close();
			base.Dispose(true);
		}
		
		/// <summary>
		/// 接続＆ログインを実施する
		/// </summary>
		public bool Connect()
		{
			try
			{
				// 接続処理
				IPAddress ipAdr = IPAddress.Parse(cmn.IpAddress);
				base.Connect(ipAdr, cmn.TCP_PORT_NUMBER);
			}
			catch(Exception)
			{
				System.Console.WriteLine("Error:Network connect error. Please check network setting.");
				return false;
			}
			
			System.Console.WriteLine("info:TELNET:suceeded connect");
			
			try
			{
				stream = GetStream();
				// A false result from login and an exception from the stream both print the same
				// message as a failed connection.
				if(!login())
				{
					System.Console.WriteLine("Error:Network connect error. Please check network setting.");
					return false;
				}
			}
			catch(Exception)
			{
				System.Console.WriteLine("Error:Network connect error. Please check network setting.");
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// バージョンアップ実行を指示する
		/// </summary>
		public bool SendUpdateCommand()
		{
			byte[] recvData = new byte[TCP_BUFFER_SIZE];
			byte[] sendData = null;
			try
			{
				//アプリへバージョンアップコマンド発行
				sendData = Encoding.ASCII.GetBytes("upgrade_monitor_system " + cmn.UsageCode.ToString());
				// The command text is copied into the receive buffer and written from there with a
				// trailing CR, since the count is sendData.Length+1. With usage code 7, the device
				// receives "upgrade_monitor_system 7" followed by 0x0D.
				Array.Copy(sendData, recvData, sendData.Length);
				recvData[sendData.Length] = 0x0d; //CR
				recvData[sendData.Length + 1]=0x00; //NULL
				stream.Write(recvData, 0, sendData.Length+1);
			}
			catch(Exception)
			{
				System.Console.WriteLine("Error:Send command failed.");
				return false;
			}
			
			try
			{
				// Counts the bytes received so far; each read appends after them, so every search
				// covers the whole reply.
				int totalLength = 0;
				
				//応答を待つ
				do
				{
					if(!recieveData(ref recvData, ref totalLength))
					{
						System.Console.WriteLine("Error:Send command failed.");
						return false;
					}
					
					//正常応答チェック
					if(searchReceiveString(recvData, 0, "ok>", totalLength))
					{
						System.Console.WriteLine("info:TELNET:Return Message: ok>");
						return true;
					}
				}
				while(!searchReceiveString(recvData, 0, "ng>", totalLength));
				//異常応答があったらエラー終了
				
				System.Console.WriteLine("info:TELNET:Return Message: ng>");
				return false;
			}
			catch(Exception)
			{
				System.Console.WriteLine("Error:Send command failed.");
				return false;
			}
		}
		
		/// <summary>
		/// 現在実行中のアプリケーションに応じて次回再起動時に動作するのがAPP1なのかAPP2なのかを取得する
		/// </summary>
		public bool SendGetNextApplicationCommand(ref NextApp nextApp)
		{
			byte[] recvData = new byte[TCP_BUFFER_SIZE];
			byte[] sendData = null;
			try
			{
				//次回起動アプリケーション取得コマンド発行
				sendData = Encoding.ASCII.GetBytes("get_next_application");
				Array.Copy(sendData, recvData, sendData.Length);
				recvData[sendData.Length] = 0x0d; //CR
				recvData[sendData.Length + 1]=0x00; //NULL
				stream.Write(recvData, 0, sendData.Length+1);
			}
			catch(Exception)
			{
				System.Console.WriteLine("Error:Send command failed.");
				nextApp = NextApp.None;
				return false;
			}
			
			try
			{
				int totalLength = 0;
				
				//応答を待つ
				do
				{
					if(!recieveData(ref recvData, ref totalLength))
					{
						System.Console.WriteLine("Error:Send command failed.");
						nextApp = NextApp.None;
						return false;
					}
					
					//正常応答チェック
					if(searchReceiveString(recvData, 0, "APP1>", totalLength))
					{
						System.Console.WriteLine("info:TELNET:Return Message: APP1>");
						nextApp = NextApp.APP1;
						return true;
					}
					//正常応答チェック
					if(searchReceiveString(recvData, 0, "APP2>", totalLength))
					{
						System.Console.WriteLine("info:TELNET:Return Message: APP2>");
						nextApp = NextApp.APP2;
						return true;
					}
				}
				while(!searchReceiveString(recvData, 0, "ng>", totalLength));
				
				System.Console.WriteLine("info:TELNET:Return Message: ng>");
				nextApp = NextApp.None;
				return true;
			}
			catch(Exception)
			{
				System.Console.WriteLine("Error:Send command failed.");
				nextApp = NextApp.None;
				return false;
			}
		}
			
		/// <summary>
		/// ログイン処理
		/// </summary>
		private bool login()
		{
			int totalLength = 0;
			byte[] recvData = new byte[TCP_BUFFER_SIZE];
			byte[] sendData = new byte[TCP_BUFFER_SIZE];
			
			// Telnetのオプションをネゴシエーションする
			stream.Read(recvData, 0, recvData.Length);
			// The bytes from the first read stay in recvData, but totalLength stays 0, so later
			// reads overwrite them. These fixed option bytes are then sent whatever the server
			// asked for.
			byte[] suppressGoAheadMessage = new byte[]
			{
				// will terminal type
				0xff,	//IAC
				0xfb,	//WILL
				0x18,	//TERMINAL TYPE
				
				//do suppress go ahead
				0xFF,   //IAC
				0xFD,   //DO 
				0x03,   //SUPPRESS GO AHEAD
				
				// will suppress go ahead
				0xff,	//IAC
				0xfb,	//WILL
				0x03,	//SUPPRESS GO AHEAD
				
				//do echo
				0xff,	//IAC
				0xfd,	//DO 
				0x01,	//ECHO
				
				//will naws
				0xff,   //IAC
				0xfb,   //WILL 
				0x1f,   //NAWS
			};
			
			stream.Write(suppressGoAheadMessage, 0,
				suppressGoAheadMessage.Length);
				
			// 接続成功だったら、ヘッダ部の情報引く
			if(!recieveData(ref recvData, ref totalLength))
			{
				return false;
			}
			
			//login: あったらLogin認証へ以降
			if(!loginWaitRecieveString("login:", ref recvData, ref totalLength))
			{
				return false;
			}
			//Login名送信
			byte[] loginIdData = Encoding.ASCII.GetBytes(cmn.UserInfoMR6.UserName);
			Array.Copy(loginIdData, sendData, loginIdData.Length);
			sendData[loginIdData.Length] = 0x0d; //CR
			sendData[loginIdData.Length + 1]=0x00; //NULL
			stream.Write(sendData, 0, loginIdData.Length+1);
			System.Console.WriteLine("info:TELNET:send login id");
			
			//pass: 待ち
			if(!loginWaitRecieveString("pass:", ref recvData, ref totalLength))
			{
				return false;
			}
			//パスワード送信
			loginIdData = Encoding.ASCII.GetBytes(cmn.UserInfoMR6.Password);
			Array.Copy(loginIdData, sendData, loginIdData.Length);
			sendData[loginIdData.Length] = 0x0d; //CR
			sendData[loginIdData.Length + 1]=0x00; //NULL
			stream.Write(sendData, 0, loginIdData.Length+1);
			System.Console.WriteLine("info:TELNET:send password");
			
			//>　待ち認証OK
			if(!loginWaitRecieveString(">", ref recvData, ref totalLength))
			{
				return false;
			}
			System.Console.WriteLine("info:TELNET:receive prompt");
	
			return true;
		}
		
		/// <summary>
		/// 受信処理
		/// </summary>
		private bool recieveData(ref byte[] recvBuffer, ref int totalLength)
		{
			// Appends at totalLength into the space left in the buffer and blocks until data
			// arrives. A return of 0 means the peer closed the connection.
			int recevLength = stream.Read(recvBuffer,
				totalLength,
				recvBuffer.Length - totalLength);
			
			if (recevLength == 0)
			{
				return false;
			}
			
			totalLength += recevLength;
			
			return true;
		}
		
		/// <summary>
		/// やり取りで、特定の文字列を待つ
		/// </summary>
		private bool loginWaitRecieveString(string waitString, ref byte[] recvBuffer, ref int totalLength)
		{
			// Keeps reading until the text appears, and returns false only if the connection
			// closes first.
			while(!searchReceiveString(recvBuffer, 0, waitString, totalLength))
			{
				if(!recieveData(ref recvBuffer, ref totalLength))
				{
					return false;
				}
			}
			return true;
		}
		
		
		/// <summary>
		/// 返信データから、文字列内容を探す
		/// </summary>
		private bool searchReceiveString(byte[] recvData, int offset, string src, int max)
		{
			int startIndex = offset;
			byte[] target = Encoding.ASCII.GetBytes(src);

			//以下、表示可能な文字が出るまで自動でずらす
			for(; startIndex < max; startIndex++)
			{
				if(recvData[startIndex] >= 0x20 && // Space
					recvData[startIndex] <= 0x7e)  // ~
				{
					break;
				}
			}
			
			
			//targetに指定した文字列の長さ分のデータを比較する
			while(startIndex + target.Length <= max)
			{
				bool isMatch = true;
				for(int index=0; index<target.Length; index++)
				{
					if(recvData[startIndex + index] != target[index])
					{
						isMatch = false;
						break;
					}
				}
				
				if(isMatch)
				{
					return true;
				}
				
				startIndex++;
			}
			
			return false;
		}
	}
}
