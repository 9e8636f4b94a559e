/*
 * Holds one login pair. The user name is the series name joined to a fixed kind, and the password
 * is derived from that user name; a null result or exception from the derivation leaves an empty
 * password.
 */
using System;


namespace DgUpdater
{
	class UserInfo
	{
		public string UserName { get; private set; }
		public string Password { get; private set; }
		private string kind;
		
		public UserInfo(string kind)
		{
			this.kind = kind;
		}
		
		public void SetSeriesName(string series)
		{
			// For example, series "AB" and kind "FTP" give "AB_FTP".
			UserName = series + "_" + kind;
			
			try
			{
				Password = MakeNerworkIdPassword.makeNetworkPassword(UserName);
				if(Password == null)
				{
					Password = "";
				}
			}
			catch(Exception)
			{
				Password = "";
			}
		}
	}
}
