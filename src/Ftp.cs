/*
 * Sends a local file to an FTP server, or removes a file from it, using the FTP login pair held in
 * Common. Each call builds one request that does not keep the connection alive and logs the
 * server's status. Any exception or unexpected status code becomes a false return after a console
 * message, so callers only need the bool.
 */
using System;
using System.IO;
using System.Net;

namespace DgUpdater
{
	class Ftp
	{
		private readonly Common cmn = null;
		
		public Ftp(Common cmn)
		{
			this.cmn = cmn;
		}
		
		public bool Upload(string localFile, string serverUrl)
		{
			byte[] data = null;
			// LoadFile has already printed its own error, so nothing more is printed here.
			if(!cmn.LoadFile(localFile, out data))
			{
				return false;
			}
			
			FtpWebRequest request = null;
			try
			{
				Uri uri = new Uri(serverUrl);
				
				request = (FtpWebRequest)WebRequest.Create(uri);
				request.Credentials = new NetworkCredential(cmn.UserInfoFTP.UserName, cmn.UserInfoFTP.Password);
				request.Method = WebRequestMethods.Ftp.UploadFile;
                request.KeepAlive = false;
                request.UseBinary = true;
                request.UsePassive = true;
                request.Proxy = null;
                request.ContentLength = data.Length;

				// The data is written and the stream closed before GetResponse, because the
				// server's final reply for the upload is only read once the request stream is
				// closed.
				Stream stream = request.GetRequestStream();
				stream.Write(data, 0, data.Length);
				stream.Close();
				
				FtpWebResponse response = (FtpWebResponse)request.GetResponse();
				FtpStatusCode ret = response.StatusCode;
				System.Console.WriteLine("info:FTP:upload:Status     :" + response.StatusCode);
				System.Console.WriteLine("info:FTP:upload:Description:" + response.StatusDescription);
				response.Close();
				
				// Only status 226 (ClosingData) counts as success; it means the server closed the
				// data connection after the transfer.
				if(ret != FtpStatusCode.ClosingData)
				{
					System.Console.WriteLine("Error:Upload file failed.");
					return false;
				}
			}
			catch(Exception)
			{
				System.Console.WriteLine("Error:Upload file failed.");
				return false;
			}
			finally
			{
				// Abort runs on success and failure alike, so the request's connections are
				// released whatever state it ended in.
				if(request != null)
					request.Abort();
			}
			
			return true;
		}

		public bool Delete(string serverUrl)
		{
			FtpWebRequest request = null;
			try
			{
				Uri uri = new Uri(serverUrl);
				
				request = (FtpWebRequest)WebRequest.Create(uri);
				request.Credentials = new NetworkCredential(cmn.UserInfoFTP.UserName, cmn.UserInfoFTP.Password);
				request.Method = WebRequestMethods.Ftp.DeleteFile;
                request.KeepAlive = false;
                request.UseBinary = true;
                request.UsePassive = false;
                request.Proxy = null;

				FtpWebResponse response = (FtpWebResponse)request.GetResponse();
				FtpStatusCode ret = response.StatusCode;
				System.Console.WriteLine("info:FTP:delete:Status     :" + response.StatusCode);
				System.Console.WriteLine("info:FTP:delete:Description:" + response.StatusDescription);
				response.Close();
				//GetResponseを実行すると、Serverに対してDELEコマンドが発行される
				
				//FTPサーバーから送られたステータスコードを確認
				//250：ファイル要求機能が完了しやした
				if(ret != FtpStatusCode.FileActionOK)
				{
					System.Console.WriteLine("Error:Delete file failed.");
					return false;
				}
			}
			catch(Exception)
			{
				System.Console.WriteLine("Error:Delete file failed.");
				return false;
			}
			finally
			{
				if(request != null)
					request.Abort();
			}
			
			return true;
		}
	}
}
