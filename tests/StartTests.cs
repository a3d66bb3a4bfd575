/*
 * Covers how the shell starts and closes: which company it opens, as which user, when the load is
 * canceled, and how it reacts to a missing System folder or a changed company file. The expected
 * start order is the -si= folder first. Next comes the working folder, if the user may access its
 * company, then the first line of AppData/LastCompany.txt. Last is the Select Company dialog,
 * whose Cancel makes Desk.Start return null. Files and folders of the shared install that a test
 * moves or rewrites are put back in finally blocks, so later tests still see the sample install.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Sage.Messaging;
using Sage.Security;
using Sage.UI.AppShell;
using Xunit;

namespace Sage.ApplicationServices.UI.Desktop.Tests
{
	public class StartTests
	{
		[Fact]
		public void DesktopStartsInTheCommandLineCompanyWithItsMenus()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));

			Assert.EndsWith(" - Alpha Construction", shell.Text);
			IParentMenuItem file = Desk.Menu(shell, "FILE_MENU");
			// The Company menu must be the sixth File item, index 5, and the very object that
			// lookup by id returns.
			IParentMenuItem company = (IParentMenuItem)file.Item(5);
			Assert.Same(Desk.Menu(shell, "TIMBERLINE_DATA_FOLDER_MENU"), company);
			Assert.True(company.Contains("TIMBERLINE_NEW_DATA_FOLDER_MENU") && company.Contains("TIMBERLINE_OPEN_DATA_FOLDER_MENU"));
			Assert.True(Desk.Menu(shell, "TOOLS_MENU").Contains("SECURITY_ADMIN_TOOL_MENU"));
			Assert.Equal(Desk.Company("Alpha"), shell.GlobalDataStore.GetData("AppShellDataFolder"));
			Assert.Equal("admin", shell.GlobalDataStore.GetData("AppShellUserID"));
			Assert.Equal("en-US", Application.CurrentCulture.Name);
			string tasksLog = Path.Combine(Desk.Install, "AppData", "tsTasks.log");
			// The background task log may appear after the start returns, so this polls up to 50
			// times at 100 ms, five seconds in all, before reading it.
			for (int i = 0; i < 50 && !File.Exists(tasksLog); i++)
				Thread.Sleep(100);
			Assert.Contains("background tasks started", File.ReadAllText(tasksLog));
		}

		[Fact]
		public void WithoutAStartFolderTheLastCompanyOpensElseTheSelectCompanyDialog()
		{
			// Starting in Beta logs the Typical Business Setup and records Beta as the last
			// company, which the argument-free start then reopens.
			Desk.Start("-si=" + Desk.Company("Beta"));
			Assert.Contains(Desk.Log, line => line.Contains("Typical Business Setup"));
			Assert.EndsWith(" - Beta Builders", Desk.Start().Text);

			File.Delete(Path.Combine(Desk.Install, "AppData", "LastCompany.txt"));
			Desk.Answer("Select Company", dialog => Desk.Click(dialog, "Cancel"));
			Assert.Null(Desk.Start());
		}

		[Fact]
		public void StartFolderOpensWhenTheUserMayAccessItsCompany()
		{
			// The working folder is process-wide, so it is saved and restored in the finally
			// block.
			string working = Environment.CurrentDirectory;
			try
			{
				// This start makes Beta the last company, so the next start shows that the working
				// folder, Alpha, wins over it.
				Desk.Start("-si=" + Desk.Company("Beta"));
				Environment.CurrentDirectory = Desk.Company("Alpha");
				Assert.EndsWith(" - Alpha Construction", Desk.Start().Text);

				bool denied = false;
				Desk.Answer("Timberline Office Desktop", box =>
				{
					denied = true;
					Desk.Click(box, "OK");
				});
				// clerk may not access Beta: the message box is answered, and the start falls back
				// to the last company, Alpha, which the previous start recorded.
				Environment.CurrentDirectory = Desk.Company("Beta");
				Assert.EndsWith(" - Alpha Construction", Desk.StartAs("clerk").Text);
				Assert.True(denied);
			}
			finally
			{
				Environment.CurrentDirectory = working;
			}
		}

		[Fact]
		public void CanceledSignInIncompatibleSecurityOrOutdatedClientCancelsTheLoad()
		{
			Assert.Null(Desk.StartAs("nobody", "-si=" + Desk.Company("Alpha")));
			Assert.Null(SecurityServices.CurrentUserIdentifier());

			string users = Path.Combine(Desk.Install, "System", "Users.xml");
			string version = Path.Combine(Desk.Install, "Workstation", "Version.txt");
			// Without System/Users.xml the security setup counts as incompatible: an Error box
			// must show and the load be canceled.
			File.Move(users, users + ".moved");
			try
			{
				bool incompatibleShown = false;
				Desk.Answer("Error", box =>
				{
					incompatibleShown = true;
					Desk.Click(box, "OK");
				});
				Assert.Null(Desk.Start("-si=" + Desk.Company("Alpha")));
				Assert.True(incompatibleShown);
				File.Move(users + ".moved", users);
				// A workstation version of 9.7 must cancel the load as an outdated client; the
				// finally writes 9.8 back.
				File.WriteAllText(version, "9.7");
				Assert.Null(Desk.Start("-si=" + Desk.Company("Alpha")));
			}
			finally
			{
				File.WriteAllText(version, "9.8");
				if (File.Exists(users + ".moved"))
					File.Move(users + ".moved", users);
			}
		}

		[Fact]
		public void MissingSystemFolderRunsTheShellWithoutTheExtensions()
		{
			string system = Path.Combine(Desk.Install, "System");
			// With System moved away the shell must still start, but without the Sage Desktop
			// Extensions. The Company menu is then absent while the base File items stay, and no
			// line may report the Timberline menu extensions being removed.
			Directory.Move(system, system + ".moved");
			try
			{
				AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));

				Assert.NotNull(shell);
				Assert.Contains(Desk.Log, line => line.Contains("Sage Desktop Extensions can not be loaded."));
				Assert.Null(Desk.Menu(shell, "TIMBERLINE_DATA_FOLDER_MENU"));
				Assert.NotNull(Desk.Menu(shell, "NEW_DESKTOP_MENU"));
				Assert.DoesNotContain(Desk.Log, line => line.Contains("removing Timberline menu extensions"));
			}
			finally
			{
				Directory.Move(system + ".moved", system);
			}
		}

		[Fact]
		public void DataFolderInfoChangedRefreshesTheTitle()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));
			string companyFile = Path.Combine(Desk.Company("Alpha"), "Company.xml");
			string original = File.ReadAllText(companyFile);
			try
			{
				// The closing quote anchors the replacement to the whole quoted value. The
				// System.DataFolderInfoChanged broadcast must update the title before SendMessage
				// returns.
				File.WriteAllText(companyFile, original.Replace("Alpha Construction\"", "Alpha Construction West\""));
				shell.BroadcastMessageBoard.SendMessage(new MessageTypeDescriptor("System.DataFolderInfoChanged").Xml, null);
				Assert.EndsWith(" - Alpha Construction West", shell.Text);
			}
			finally
			{
				File.WriteAllText(companyFile, original);
			}
		}

		[Fact]
		public void CloseUnregistersTheHandlersAndSignsOut()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));
			shell.Show();
			// After Close, no user may be signed in, and GetAboutBoxData must leave the
			// container's ReferenceValue null, since the driver's handlers are no longer
			// registered.
			Assert.True(shell.Driver.CanClose());

			shell.Close();

			Assert.Null(SecurityServices.CurrentUserIdentifier());
			ReferenceReturnContainer about = new ReferenceReturnContainer();
			shell.SendShellMessage("GetAboutBoxData", about);
			Assert.Null(about.ReferenceValue);
		}

		[Fact]
		public void AdministrationToolOpensACompanyWithItsToolsMenu()
		{
			// The admin tool driver asks for a company during the start, so the Open Company
			// answer is queued before Start.
			Desk.ChooseCompany("Open Company", Desk.Company("Alpha"));
			AppShellForm shell = Desk.Start("-driver=SageAdminToolDriver");

			Assert.False(Desk.Menu(shell, "VIEW_MENU").Visible);
			IParentMenuItem tools = Desk.Menu(shell, "TOOLS_MENU");
			Assert.True(tools.Contains("SECURITY_ADMIN_TOOL_MENU") && tools.Contains("LOGGING_TOOL_MENU"));
			// Single on the concrete menu's items checks that the driver adds no second Tools
			// menu. The expected title ends with a space.
			Assert.Single(((MainMenu)shell.MainMenu).MenuItems.Cast<ShellMenuItem>(), menu => menu.Id == "TOOLS_MENU");
			Assert.Equal("Administration Tool ", shell.Text);

			// When the company dialog is canceled the tool still starts, but its Tools menu lacks
			// the Logging item.
			Desk.Answer("Open Company", dialog => Desk.Click(dialog, "Cancel"));
			Assert.False(Desk.Menu(Desk.Start("-driver=SageAdminToolDriver"), "TOOLS_MENU").Contains("LOGGING_TOOL_MENU"));
		}
	}
}
