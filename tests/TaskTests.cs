/*
 * Runs tasks and help items from the menus and checks what they leave behind: owned windows,
 * entries in the shell's active task registry, an exported catalog file, trace lines and the
 * status bar. A window opened by a task is found as an open form whose Owner is the shell. Tests
 * that change the working folder or a registry value put the old value back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Sage.UI.AppShell;
using Xunit;

namespace Sage.ApplicationServices.UI.Desktop.Tests
{
	public class TaskTests
	{
		private static string[] OpenWindowTitles(AppShellForm shell)
		{
			// Only forms owned by the shell count, and they are listed in Application.OpenForms
			// order.
			return Application.OpenForms.Cast<Form>().Where(f => f.Owner == shell).Select(f => f.Text).ToArray();
		}

		[Fact]
		public void SecurityAdministrationOpensItsTaskWindow()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));

			Desk.Menu(shell, "SECURITY_ADMIN_TOOL_MENU").PerformClick();

			Assert.Equal(new[] { "Security Administration" }, OpenWindowTitles(shell));
			// Security Administration must register exactly one active task with this id. Closing
			// its window must take the task out of the registry again.
			Assert.Equal("FB233813-83D4-4247-97FC-883C1FAA77A7", shell.ActiveTaskRegistry.Single().ID);
			Application.OpenForms.Cast<Form>().Single(f => f.Owner == shell).Close();
			Assert.Empty(shell.ActiveTaskRegistry);
		}

		[Fact]
		public void AdministrationToolOpensSystemAdministrationAndLogViewer()
		{
			Desk.ChooseCompany("Open Company", Desk.Company("Alpha"));
			AppShellForm shell = Desk.Start("-driver=SageAdminToolDriver");

			Desk.Menu(shell, "SECURITY_ADMIN_TOOL_MENU").PerformClick();
			Desk.Menu(shell, "LOGGING_TOOL_MENU").PerformClick();

			Assert.Equal(new[] { "Security Administration", "Log Viewer" }, OpenWindowTitles(shell));
			Assert.Equal(2, shell.ActiveTaskRegistry.Count);
		}

		[Fact]
		public void TaskInformationExportsTheProductCatalog()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));
			string folder = Path.Combine(Desk.Install, "Export");
			Directory.CreateDirectory(folder);
			string working = Environment.CurrentDirectory;
			// The working folder becomes Export for the export run and is restored in the finally
			// block.
			Environment.CurrentDirectory = folder;
			try
			{
				Desk.Answer("Finished", box => Desk.Click(box, "OK"));
				Desk.Menu(shell, "INTERNAL_TASK_INFO_TOOL_MENU").PerformClick();

				XmlDocument catalog = new XmlDocument();
				// Path.Combine returns the second path unchanged when it is rooted, as c:\ is on
				// Windows. Where that name is not rooted, as under Mono on Unix, where a backslash
				// is an ordinary character, the name is looked up inside folder, the working
				// folder set above.
				catalog.LoadXml(File.ReadAllText(Path.Combine(folder, @"c:\DesktopTaskInformation.xml")));
				Assert.Equal("Sage Timberline Office", catalog.SelectSingleNode("/Catalog/Folder/@name").Value);
				// Task JC-1000 must be exported under its custom name, jobs, as the catalog shows
				// it; five tasks in all, and no My Tasks folder.
				Assert.Equal("jobs", catalog.SelectSingleNode("//Folder[@name='Job Cost']/Task[@id='JC-1000']/@name").Value);
				Assert.Equal(5, catalog.SelectNodes("//Task").Count);
				Assert.Null(catalog.SelectSingleNode("//Folder[@name='My Tasks']"));

				// A task that the catalog can't name fails the export, which then isn't shown as finished.
				((CatalogFolder)shell.Catalog.CatalogNodes[0]).SubNodes.Add(new CatalogTask { Text = "Missing" });
				bool finished = false;
				Desk.Answer("Finished", box => { finished = true; Desk.Click(box, "OK"); });
				Desk.Menu(shell, "INTERNAL_TASK_INFO_TOOL_MENU").PerformClick();
				Assert.False(finished);
				Assert.Contains(Desk.Log, line => line.Contains("INTERNAL_TASK_INFO_TOOL_MENU: "));
			}
			finally
			{
				Environment.CurrentDirectory = working;
			}
		}

		[Fact]
		public void ContactTimberlineAsksTheHelpViewerForBothPages()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));

			Desk.Menu(shell, "CONTACT_TIMBERLINE_MENU").PerformClick();

			// The help viewer is expected to log "Help: " and the full path for Desktop.chm in the
			// install's Help folder. The Welcome topic in TservHTML.chm must also be logged and
			// appear at the end of the status bar text.
			Assert.Contains(Desk.Log, line => line.EndsWith("Help: " + Path.Combine(Desk.Install, "Help") + "\\Desktop.chm"));
			Assert.Contains(Desk.Log, line => line.EndsWith("\\TservHTML.chm::/Welcome_to_Timberline.htm"));
			Assert.EndsWith("Welcome_to_Timberline.htm", shell.StatusBar.Text);
		}

		[Fact]
		public void HelpWebLinksRunTheirProviderTasks()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));
			string[] links = { "SHOW_TIMBERLINE_HOME_PAGE_MENU", "SHOW_TIMBERLINE_SERVICES_MENU", "SHOW_KNOWLEDGEBASE_MENU", "SHOW_TIMBERLINE_USERS_GROUP_MENU", "SHOW_WHATS_NEW_AT_TIMBERLINE_MENU" };
			string[] tasks = { "Timberline Home Page", "Timberline Services", "Knowledgebase", "Users Group", "What's New at Timberline" };

			foreach (string link in links)
				Desk.Menu(shell, link).PerformClick();

			// The two arrays run in parallel. Each WebLinksProvider.acx line must name exactly one
			// task between a space and an opening parenthesis, since Single throws on none or
			// several. Assert.Equal then compares the names in click order, so each click must log
			// one line for its own task.
			Assert.Equal(tasks, Desk.Log.Where(line => line.Contains("WebLinksProvider.acx")).Select(line => tasks.Single(t => line.Contains(" " + t + " ("))));
		}

		[Fact]
		public void AboutShowsTheInstallAndCompanyData()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Beta"));
			string fields = null;
			Desk.Answer("About Desktop", about =>
			{
				// The text is read before OK is clicked, while the dialog and its controls still
				// exist.
				fields = Desk.Find<TextBox>(about, t => t.Name == "Fields").Text;
				Desk.Click(about, "OK");
			});
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Timberline\Timberline Office Desktop"))
			{
				object registered = key.GetValue("Registered User");
				// The Registered User value is set only around the About click. Afterwards it is
				// restored, or deleted if it was absent before, so the key is left as found.
				key.SetValue("Registered User", "Pat Builder");
				try
				{
					Desk.Menu(shell, "ABOUT_MENU").PerformClick();
				}
				finally
				{
					if (registered == null)
						key.DeleteValue("Registered User");
					else
						key.SetValue("Registered User", registered);
				}
			}

			// Each expected field must appear as a full line ending in CRLF. The company line
			// carries "(setup mode)" after two spaces, and every path follows Desk.Install.
			foreach (string field in new[] { "ProductVersion: 9.8.1 ( 9.8.1 CD)", "ClientNumber: 104233", "ActivationCode: 48213507", "UseCount: 25",
				"RegistrationName: Pat Builder", "CurrentDataFolder: " + Desk.Company("Beta") + "  (setup mode)", "DataFolderType: Sample",
				"SystemFolder: " + Path.Combine(Desk.Install, "System"), "ApplicationDataFolder: " + Path.Combine(Desk.Install, "AppData"), "SystemMode: Standalone",
				"LicenseRTFPath: " + Path.Combine(Desk.Install, "Misc", "license.rtf") })
				Assert.Contains(field + "\r\n", fields);
		}
	}
}
