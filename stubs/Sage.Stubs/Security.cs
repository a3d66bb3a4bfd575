// Stand-in for the Timberline Office sign-in service (Sage.Business.Security, Sage.Security,
// Sage.Windows.Forms.ActivitySecurity.STO): users, their rights and companies come from the
// install's System/Users.xml; the sign-in takes the user named by the TIMBERLINE_USER setting
// (default "admin") with the password the file holds, without a dialog.
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Sage.Business.Security;
using Sage.Configuration;
using Sage.Conversion;
using Sage.Security;

namespace Sage.Conversion
{
	internal static class Base64Text
	{
		internal static string Encode(string text)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		}

		internal static string Decode(string encoded)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
		}
	}
}

namespace Sage.Business.Security
{
	/// <summary>The signed-in user and the rights that System/Users.xml gives them (read anew at each question).</summary>
	public static class DefaultSecurityManager
	{
		private static string _userName;

		internal static XmlElement CurrentUser
		{
			get { return _userName == null ? null : FindUser(_userName); }
		}

		internal static XmlDocument LoadUsers()
		{
			XmlDocument users = new XmlDocument();
			users.Load(Path.Combine(Paths.Accounting.SystemFolder, "Users.xml"));
			return users;
		}

		internal static XmlElement FindUser(string name)
		{
			return (XmlElement)LoadUsers().SelectSingleNode("/Users/User[@Name='" + name.Replace("'", "") + "']");
		}

		/// <summary>Starts with no user signed in.</summary>
		public static void Initialize(object appshell)
		{
			_userName = null;
		}

		public static bool Login(string encodedUser, string encodedPassword)
		{
			string name = Base64Text.Decode(encodedUser);
			XmlElement user = FindUser(name);
			if (user == null || user.GetAttribute("Password") != Base64Text.Decode(encodedPassword))
				return false;
			_userName = name;
			return true;
		}

		public static void Logout()
		{
			_userName = null;
		}

		public static bool IsAccessAllowed(string application, string tsid)
		{
			XmlElement user = CurrentUser;
			return user != null &&
				user.SelectSingleNode("Deny[@Application='" + application + "' and @TSID='" + tsid + "']") == null;
		}

		public static bool UserPrefersDisabled()
		{
			XmlElement user = CurrentUser;
			return user != null && user.GetAttribute("PrefersDisabled") == "true";
		}
	}

	/// <summary>Every company data folder has a role; a user may be denied a company by name.</summary>
	public class CompanySecurityRole
	{
		public CompanySecurityRole(Sage.AOF.ISession session)
		{
		}

		public bool CompanyRoleExists(string companyName, string folder)
		{
			return new Interop.tsDataFolder.DataFolderClass().ValidDataFolder(folder);
		}

		public bool CurrentUserCanAccessCompany(string companyName, string folder)
		{
			XmlElement user = DefaultSecurityManager.CurrentUser;
			return user != null && user.SelectSingleNode("DenyCompany[@Name='" + companyName.Replace("'", "") + "']") == null;
		}
	}
}

namespace Sage.Security
{
	public static class StringEncoder
	{
		public static string EncodeKey(string key)
		{
			return Base64Text.Encode(key);
		}
	}

	public static class SecurityServices
	{
		public static bool SecurityIsCompatible()
		{
			try
			{
				DefaultSecurityManager.LoadUsers();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static string CurrentUserIdentifier()
		{
			XmlElement user = DefaultSecurityManager.CurrentUser;
			return user == null ? null : user.GetAttribute("Name");
		}

		public static string CurrentUserAuthenticationToken()
		{
			XmlElement user = DefaultSecurityManager.CurrentUser;
			return user == null ? null : user.GetAttribute("Password");
		}
	}
}

namespace Sage.Windows.Forms.ActivitySecurity.STO
{
	public static class LogonHelper
	{
		public static bool useEnforceSecurityDirect;

		/// <summary>Signs in the user that TIMBERLINE_USER names; an unknown user cancels the sign-in.</summary>
		public static bool Logon(Control owner)
		{
			string name = Environment.GetEnvironmentVariable("TIMBERLINE_USER");
			if (string.IsNullOrEmpty(name))
				name = "admin";
			XmlElement user = DefaultSecurityManager.FindUser(name);
			return user != null &&
				DefaultSecurityManager.Login(StringEncoder.EncodeKey(name), StringEncoder.EncodeKey(user.GetAttribute("Password")));
		}
	}

	public static class SecurityAdminHelper
	{
		public static bool AccessAllowed()
		{
			XmlElement user = DefaultSecurityManager.CurrentUser;
			return user != null && user.GetAttribute("SecurityAdministrator") == "true";
		}
	}
}
