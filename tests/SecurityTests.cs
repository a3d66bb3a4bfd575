/*
 * Checks how the shell applies security rights to its menus and toolbar and how it answers sign-in
 * messages. The tests start the shell as named users through Desk.StartAs and send the menus'
 * popup messages with SendShellMessage. They then read Visible and Enabled on menu items and on
 * the toolbar buttons that share their ids. A denied item is expected hidden or shown disabled
 * according to the user's PrefersDisabled setting in System/Users.xml; one test edits that setting
 * and restores the file in a finally block.
 */
using System.IO;
using System.Linq;
using Sage.Messaging;
using Sage.Security;
using Sage.UI.AppShell;
using Xunit;

namespace Sage.ApplicationServices.UI.Desktop.Tests
{
	public class SecurityTests
	{
		private static IToolBarButton Button(AppShellForm shell, string id)
		{
			return shell.ToolBar.Item(shell.ToolBar.IndexOf(id));
		}

		[Fact]
		public void DeniedItemsAreHiddenOrDisabledAsTheUserPrefers()
		{
			AppShellForm shell = Desk.StartAs("clerk", "-si=" + Desk.Company("Alpha"));
			IParentMenuItem file = Desk.Menu(shell, "FILE_MENU");
			IParentMenuItem company = Desk.Menu(shell, "TIMBERLINE_DATA_FOLDER_MENU");
			// The popup messages go out before any item is read, and each carries its own menu
			// item as the argument.
			shell.SendShellMessage("FILE_MENU_POPUP", file);
			shell.SendShellMessage("TIMBERLINE_DATA_FOLDER_MENU_POPUP", company);
			shell.SendShellMessage("TOOLS_MENU_POPUP", Desk.Menu(shell, "TOOLS_MENU"));

			Assert.False(Desk.Menu(shell, "TOOLS_MENU").Visible);
			Assert.False(Button(shell, "NEW_DESKTOP_MENU").Visible);
			Assert.True(Button(shell, "OPEN_DESKTOP_MENU").Visible);
			Assert.True(company.Visible);
			// The three File menu ids are mapped in order, so for clerk only Open Desktop stays
			// visible, like its toolbar button.
			Assert.Equal(new[] { false, true, false }, new[] { "NEW_DESKTOP_MENU", "OPEN_DESKTOP_MENU", "SAVE_DESKTOP_AS_MENU" }.Select(id => Desk.Menu(shell, id).Visible));
			Assert.False(Desk.Menu(shell, "TIMBERLINE_NEW_DATA_FOLDER_MENU").Visible);
			Assert.True(Desk.Menu(shell, "TIMBERLINE_OPEN_DATA_FOLDER_MENU").Visible);
			Assert.False(Desk.Menu(shell, "DESKTOP_SETTINGS_MENU").Visible || Desk.Menu(shell, "SECURITY_ADMIN_TOOL_MENU").Visible);

			// The viewer, unlike the clerk, sees denied items shown but disabled: Tools, the Open
			// Desktop button and the Company menu stay visible with Enabled false.
			shell = Desk.StartAs("viewer", "-si=" + Desk.Company("Alpha"));
			shell.SendShellMessage("FILE_MENU_POPUP", Desk.Menu(shell, "FILE_MENU"));
			IMenuItem tools = Desk.Menu(shell, "TOOLS_MENU");
			Assert.True(tools.Visible && !tools.Enabled);
			Assert.True(Button(shell, "OPEN_DESKTOP_MENU").Visible && !Button(shell, "OPEN_DESKTOP_MENU").Enabled);
			company = Desk.Menu(shell, "TIMBERLINE_DATA_FOLDER_MENU");
			Assert.True(company.Visible && !company.Enabled);
		}

		[Fact]
		public void CompanyItemsAreDisabledWhileATaskRuns()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));
			// Executing the first catalog task makes a task active; with it running, the Company
			// menu's popup must disable both Open and New.
			shell.Catalog.Tasks().First().Task.Execute();

			shell.SendShellMessage("TIMBERLINE_DATA_FOLDER_MENU_POPUP", Desk.Menu(shell, "TIMBERLINE_DATA_FOLDER_MENU"));

			Assert.False(Desk.Menu(shell, "TIMBERLINE_OPEN_DATA_FOLDER_MENU").Enabled);
			Assert.False(Desk.Menu(shell, "TIMBERLINE_NEW_DATA_FOLDER_MENU").Enabled);
		}

		[Fact]
		public void DisplaySettingsChangedReappliesTheRights()
		{
			AppShellForm shell = Desk.StartAs("clerk", "-si=" + Desk.Company("Alpha"));
			string usersFile = Path.Combine(Desk.Install, "System", "Users.xml");
			string original = File.ReadAllText(usersFile);
			try
			{
				// The replacement only matches where PrefersDisabled directly follows clerk's
				// quoted id. Turning it to true and broadcasting Security.DisplaySettingsChanged
				// must make the denied items visible but disabled on the running shell, without a
				// restart.
				File.WriteAllText(usersFile, original.Replace("\"clerk\" PrefersDisabled=\"false\"", "\"clerk\" PrefersDisabled=\"true\""));
				shell.BroadcastMessageBoard.SendMessage(new MessageTypeDescriptor("Security.DisplaySettingsChanged").Xml, null);

				IMenuItem tools = Desk.Menu(shell, "TOOLS_MENU");
				Assert.True(tools.Visible && !tools.Enabled);
				Assert.True(Button(shell, "NEW_DESKTOP_MENU").Visible && !Button(shell, "NEW_DESKTOP_MENU").Enabled);
			}
			finally
			{
				File.WriteAllText(usersFile, original);
			}
		}

		[Fact]
		public void SecurityLoginSignsInAGoodPairOnly()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));
			// The helper sends Security.Login with the given Security element as extended XML over
			// the broadcast board. It returns the response's error count, so 0 means the sign-in
			// succeeded.
			System.Func<string, int> login = security =>
			{
				IMessageTypeDescriptor message = new MessageTypeDescriptor("Security.Login");
				message.ExtendedXml = security;
				return new MessageResponseCollection(shell.BroadcastMessageBoard.SendMessage(message.Xml, null)).ErrorCount;
			};

			Assert.Equal(0, login("<Security UID=\"clerk\" Password=\"clerk\" />"));
			Assert.Equal("clerk", SecurityServices.CurrentUserIdentifier());
			// A good pair also puts both the user id and the password into the global data store.
			Assert.Equal("clerk", shell.GlobalDataStore.GetData("AppShellUserID"));
			Assert.Equal("clerk", shell.GlobalDataStore.GetData("AppShellPassword"));

			// A wrong password and an empty payload each give one error and leave clerk signed in.
			Assert.Equal(1, login("<Security UID=\"admin\" Password=\"wrong\" />"));
			Assert.Equal(1, login(""));
			Assert.Equal("clerk", SecurityServices.CurrentUserIdentifier());
		}
	}
}
