// Stand-in for the Timberline Office install and its COM components: install paths, version
// checker, system verifier, screen file, object factory, product manifest, working set, connection
// info and company data folders. Everything is read from the install folder named by the
// TIMBERLINE_INSTALL setting (by default the sample install in stubs/SampleInstall).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using Sage.Configuration;
using Sage.Data.CRE;
using Sage.Diagnostics;

namespace Sage.Configuration
{
	public enum SystemMode { Standalone, Network }

	/// <summary>The registered folders of the install, and tsPath://Name/rest URLs over them.</summary>
	public static class PathRegistrar
	{
		private static readonly Dictionary<string, string> Folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "Accounting.Workstation", "Workstation" }, { "Accounting.Install", "Install" },
			{ "Accounting.System", "System" }, { "Accounting.Screen", "Screens" },
			{ "Accounting.ApplicationData", "AppData" }, { "Accounting.Miscellaneous", "Misc" },
			{ "Shared", "Shared" }, { "Help", "Help" }, { "CommonDesktopFolder", "Companies" },
		};

		/// <summary>The TIMBERLINE_INSTALL setting, else the sample install that the build names.</summary>
		public static string InstallFolder
		{
			get
			{
				string folder = Environment.GetEnvironmentVariable("TIMBERLINE_INSTALL");
				if (string.IsNullOrEmpty(folder))
				{
					foreach (AssemblyMetadataAttribute data in typeof(PathRegistrar).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
						if (data.Key == "TimberlineInstall") folder = data.Value;
				}
				return folder;
			}
		}

		public static bool IsRegistered(string name)
		{
			return Folders.ContainsKey(name);
		}

		public static string GetRegisteredPath(string name)
		{
			return Path.Combine(InstallFolder, Folders[name]);
		}

		public static string ResolveUrl(string url)
		{
			const string scheme = "tsPath://";
			if (!url.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
				return url;
			string[] parts = url.Substring(scheme.Length).Split(new char[] { '/' }, 2);
			string folder = GetRegisteredPath(parts[0]);
			return parts.Length > 1 ? Path.Combine(folder, parts[1]) : folder;
		}
	}

	public static class Paths
	{
		public static string SharedFolder { get { return PathRegistrar.GetRegisteredPath("Shared"); } }
		public static string HelpFolder { get { return PathRegistrar.GetRegisteredPath("Help"); } }

		public static string ResolveUrl(string url)
		{
			return PathRegistrar.ResolveUrl(url);
		}

		public static class Accounting
		{
			public static string ScreenFolder { get { return PathRegistrar.GetRegisteredPath("Accounting.Screen"); } }
			public static string ApplicationDataFolder { get { return PathRegistrar.GetRegisteredPath("Accounting.ApplicationData"); } }
			public static string SystemFolder { get { return PathRegistrar.GetRegisteredPath("Accounting.System"); } }

			/// <summary>A system folder on a UNC share is a network system.</summary>
			public static SystemMode SystemMode
			{
				get { return SystemFolder.StartsWith(@"\\") ? SystemMode.Network : SystemMode.Standalone; }
			}

			public static string MiscellaneousFolderItem(string name)
			{
				return Path.Combine(PathRegistrar.GetRegisteredPath("Accounting.Miscellaneous"), name);
			}
		}

		public static class AccountingPaths
		{
			public static string WorkstationFolder { get { return PathRegistrar.GetRegisteredPath("Accounting.Workstation"); } }
			public static string InstallFolder { get { return PathRegistrar.GetRegisteredPath("Accounting.Install"); } }
			public static string SystemFolder { get { return Accounting.SystemFolder; } }
		}
	}

	/// <summary>The settings of a company data folder (by default the current company).</summary>
	public class DatabaseFolderSettings
	{
		private readonly XmlElement _company;

		public DatabaseFolderSettings() : this(CurrentConnectionInfo.AccountingInfo.DataFolder)
		{
		}

		public DatabaseFolderSettings(string folder)
		{
			_company = Interop.tsDataFolder.DataFolderClass.Load(folder);
		}

		public bool SetupMode
		{
			get { return _company.GetAttribute("SetupMode") == "true"; }
		}
	}

	public static class AssemblyConfigurationFileVersion
	{
		public static Version GetVersion(Assembly assembly)
		{
			object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
			return attributes.Length == 1 ? new Version(((AssemblyFileVersionAttribute)attributes[0]).Version) : assembly.GetName().Version;
		}
	}
}

namespace Sage.Configuration.SSV
{
	/// <summary>The system verifier: the system folder, the screen file and the background program must be installed.</summary>
	public static class SSVAppStartupChecker
	{
		public static bool Exec()
		{
			string[] required = {
				Paths.Accounting.SystemFolder,
				Path.Combine(Paths.Accounting.ScreenFolder, "ts.scr"),
				Path.Combine(Paths.AccountingPaths.WorkstationFolder, "tsTasks.exe") };
			foreach (string path in required)
			{
				if (!File.Exists(path) && !Directory.Exists(path))
				{
					EventLogger.WriteMessage("SSV", "Missing from the install: " + path, MessageType.Error);
					return false;
				}
			}
			return true;
		}
	}
}

namespace Sage.IO
{
	/// <summary>Reads the install's screen file, which holds Name=Value lines.</summary>
	public class ScreenReader
	{
		private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

		public ScreenReader(string path)
		{
			foreach (string line in File.ReadAllLines(path))
			{
				int equals = line.IndexOf('=');
				if (equals > 0)
					_values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
			}
		}

		public string ApplVersion { get { return _values["ApplVersion"]; } }
		public long ActivationCode { get { return long.Parse(_values["ActivationCode"]); } }
		public uint NumUses { get { return uint.Parse(_values["NumUses"]); } }
	}

	public static class PathUtils
	{
		/// <summary>Folders under Program Files or Windows may be virtualized for programs without rights there.</summary>
		public static bool PathCanPotentiallyBeVirtualized(string path)
		{
			string fullPath = Path.GetFullPath(path);
			foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
			{
				string root = Environment.GetFolderPath(folder);
				if (root.Length > 0 && fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}
	}
}

namespace Interop.tsVersionChecker
{
	/// <summary>The workstation is compatible when its Version.txt has the screen's major.minor version.</summary>
	public class VersionCheckerClass
	{
		public bool IsClientCompatible(string workstationFolder, string version, string installer)
		{
			string file = Path.Combine(workstationFolder, "Version.txt");
			if (!File.Exists(file))
				throw new COMException("The workstation has no installed version: " + file);
			Version installed = new Version(File.ReadAllText(file).Trim());
			Version wanted = new Version(version);
			return installed.Major == wanted.Major && installed.Minor == wanted.Minor;
		}
	}
}

namespace Interop.tsObjectFactory
{
	public class FactoryClass
	{
		public string DeveloperID { get; set; }

		public object CreateObject(string progId)
		{
			return Activator.CreateInstance(Type.GetTypeFromProgID(progId, true));
		}
	}
}

namespace Sage.Services
{
	/// <summary>Installed products, one per line of Install/Products.txt: product, version, code, CD version (tab separated).</summary>
	public class COMEnabledProductManifest
	{
		public string GetProductVersion(string product, string version, string code)
		{
			foreach (string line in File.ReadAllLines(Path.Combine(Paths.AccountingPaths.InstallFolder, "Products.txt")))
			{
				string[] fields = line.Split('\t');
				if (fields.Length == 4 && fields[0] == product && fields[1] == version && fields[2] == code)
					return fields[3];
			}
			throw new COMException(string.Format("{0} {1} ({2}) is not installed.", product, version, code));
		}
	}
}

namespace Sage.AOF
{
	public enum WorkingSetScope { Process, User, Machine }

	public static class Constants
	{
		public const string Session = "Session";
	}

	public interface ISession
	{
		object GetObject(string name);
	}

	/// <summary>Named values shared by the components of a scope.</summary>
	public class WorkingSet
	{
		private static readonly Dictionary<string, object> Values = new Dictionary<string, object>();

		public bool Contains(string name, WorkingSetScope scope)
		{
			lock (Values) return Values.ContainsKey(scope + "/" + name);
		}

		public object GetValue(string name, WorkingSetScope scope)
		{
			lock (Values) return Values[scope + "/" + name];
		}
	}
}

namespace Sage.Data.CRE
{
	public class AccountingConnectionInfo
	{
		public AccountingConnectionInfo(string dataFolder, string userId, string password)
		{
			DataFolder = dataFolder;
			UserId = userId;
			Password = password;
		}

		public string DataFolder { get; private set; }
		public string UserId { get; private set; }
		public string Password { get; private set; }
	}

	public class SystemConnectionInfo
	{
		public SystemConnectionInfo(string userId, string password)
		{
			UserId = userId;
			Password = password;
		}

		public string UserId { get; private set; }
		public string Password { get; private set; }
	}

	/// <summary>The connections that the business libraries use.</summary>
	public static class CurrentConnectionInfo
	{
		public static AccountingConnectionInfo AccountingInfo { get; private set; }
		public static SystemConnectionInfo SystemInfo { get; private set; }

		public static void SetAccountingInfo(AccountingConnectionInfo info)
		{
			AccountingInfo = info;
		}

		public static void SetSystemInfo(SystemConnectionInfo info)
		{
			SystemInfo = info;
		}
	}
}

namespace Sage.Business.CRE
{
	/// <summary>Publishes a company's connection to the other applications of this machine.</summary>
	public class CompanyManagementService
	{
		private static readonly Dictionary<string, AccountingConnectionInfo> Published = new Dictionary<string, AccountingConnectionInfo>();


		public void PublishCompanyConnection(string companyName, string dataFolder, string userId, string password)
		{
			lock (Published) Published[companyName] = new AccountingConnectionInfo(dataFolder, userId, password);
			EventLogger.WriteMessage("CompanyManagementService", "Published the connection of " + companyName, MessageType.Information);
		}
	}
}

namespace Interop.tsDataFolder
{
	public enum DataFolderType { Production, Sample, Test }

	/// <summary>A company data folder holds Company.xml: &lt;Company Name Description Type SetupMode&gt; with its custom descriptions.</summary>
	public class DataFolderClass
	{
		public const string CompanyFile = "Company.xml";

		internal static XmlElement Load(string folder)
		{
			string file = Path.Combine(folder.TrimEnd('\\', '/'), CompanyFile);
			if (!File.Exists(file))
				throw new COMException("Not a company data folder: " + folder);
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			return doc.DocumentElement;
		}

		public bool ValidDataFolder(string folder)
		{
			return File.Exists(Path.Combine(folder.TrimEnd('\\', '/'), CompanyFile));
		}

		public string GetCompanyName(string folder)
		{
			return Load(folder).GetAttribute("Name");
		}

		public void GetDataFolderInformation(string folder, out string companyName, out string description, out DataFolderType type)
		{
			XmlElement company = Load(folder);
			companyName = company.GetAttribute("Name");
			description = company.GetAttribute("Description");
			type = (DataFolderType)Enum.Parse(typeof(DataFolderType), company.GetAttribute("Type"));
		}
	}
}
