/*
 * Drives the shell's company handling end to end: each test starts the shell through Desk over the
 * copied sample install and queues a dialog answer with Desk.Answer or Desk.ChooseCompany before
 * clicking a menu item. It then checks the window title, the AppShellDataFolder entry of the
 * global data store, the catalog's task names, the first line of AppData/LastCompany.txt and the
 * trace lines in Desk.Log. Desk.Install is one static copy shared by every test in the process, so
 * tests that rewrite a company's Company.xml put the old text back in a finally block.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Sage.Messaging;
using Sage.UI.AppShell;
using Xunit;

namespace Sage.ApplicationServices.UI.Desktop.Tests
{
	public class CompanyTests
	{
		/// <summary>
		/// OrderBy uses the default string comparer, which is culture-sensitive, so capitals and
		/// small letters mix instead of all capitals sorting first. That is why "equipments Report"
		/// is expected right after "Enter COST CODE Budgets" and "jobs" after "Job Inquiry".
		/// </summary>
		private static string[] TaskNames(AppShellForm shell)
		{
			return shell.Catalog.Tasks().Select(t => t.Text).OrderBy(t => t).ToArray();
		}

		[Fact]
		public void OpenCompanyMakesTheChosenFolderTheCompany()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));
			// The answer is queued before the click, since the click is expected to show a dialog
			// and not return until the dialog is closed; the timer that Desk.Answer starts fills
			// in the folder and presses OK meanwhile.
			Desk.ChooseCompany("Open Company", Desk.Company("Beta"));

			Desk.Menu(shell, "TIMBERLINE_OPEN_DATA_FOLDER_MENU").PerformClick();

			Assert.EndsWith(" - Beta Builders", shell.Text);
			Assert.Equal(Desk.Company("Beta"), shell.GlobalDataStore.GetData("AppShellDataFolder"));
			Assert.Contains("properties", TaskNames(shell));
			// Desk.Copy leaves every AppData folder out of the copy, so this file only holds what
			// these runs wrote; its first line must name the company just opened.
			Assert.Equal(Desk.Company("Beta"), File.ReadAllLines(Path.Combine(Desk.Install, "AppData", "LastCompany.txt"))[0]);
			Assert.Contains(Desk.Log, line => line.Contains("Typical Business Setup") && line.Contains("CommonProvider.acx"));
		}

		[Fact]
		public void OpenCompanyErrorShowsAMessageAndCancelChangesNothing()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));
			// Cancel is tried first and must keep Alpha as the company, as the title shows.
			Desk.Answer("Open Company", dialog => Desk.Click(dialog, "Cancel"));
			Desk.Menu(shell, "TIMBERLINE_OPEN_DATA_FOLDER_MENU").PerformClick();
			Assert.EndsWith(" - Alpha Construction", shell.Text);

			bool errorShown = false;
			// Two answers are now queued, each on its own timer waiting for its own title: one
			// picks the install folder itself as the company, the other dismisses the message box
			// that this choice is expected to raise. LastCompany.txt must still name Alpha
			// afterwards.
			Desk.ChooseCompany("Open Company", Desk.Install);
			Desk.Answer("Timberline Office Desktop", box =>
			{
				errorShown = true;
				Desk.Click(box, "OK");
			});
			Desk.Menu(shell, "TIMBERLINE_OPEN_DATA_FOLDER_MENU").PerformClick();
			Assert.True(errorShown);
			Assert.Equal(Desk.Company("Alpha"), File.ReadAllLines(Path.Combine(Desk.Install, "AppData", "LastCompany.txt"))[0]);
		}

		[Fact]
		public void NewCompanyBecomesTheCompanyAndRunsTheSetup()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));
			string folder = Desk.Company("Gamma");
			Desk.Answer("New Company", dialog =>
			{
				// The dialog's text boxes are found by their Name, which here holds the label
				// text, colon included.
				Desk.Find<TextBox>(dialog, t => t.Name == "Company folder:").Text = folder;
				Desk.Find<TextBox>(dialog, t => t.Name == "Company name:").Text = "Gamma Grading";
				Desk.Click(dialog, "OK");
			});

			Desk.Menu(shell, "TIMBERLINE_NEW_DATA_FOLDER_MENU").PerformClick();

			Assert.EndsWith(" - Gamma Grading", shell.Text);
			Assert.Equal(folder, shell.GlobalDataStore.GetData("AppShellDataFolder"));
			Assert.Contains(Desk.Log, line => line.Contains("Typical Business Setup"));
		}

		[Fact]
		public void CustomTaskNamesFollowTheCompanyAndItsChanges()
		{
			AppShellForm shell = Desk.Start("-si=" + Desk.Company("Alpha"));
			Assert.Equal(new[] { "Enter COST CODE Budgets", "equipments Report", "Job Inquiry", "jobs", "Notepad", "Subcontractor Invoices" }, TaskNames(shell));

			string companyFile = Path.Combine(Desk.Company("Alpha"), "Company.xml");
			string original = File.ReadAllText(companyFile);
			try
			{
				// Swapping the quoted word "job" for "project" changes that custom description in
				// the file. The CustomDescriptions.Changed broadcast makes the shell rename its
				// tasks, and Application.DoEvents processes any window messages the handler queued
				// before the names are read: "jobs" becomes "projects" and "Job Inquiry" becomes
				// "Project Inquiry".
				File.WriteAllText(companyFile, original.Replace("\"job\"", "\"project\""));
				shell.BroadcastMessageBoard.SendMessage(new MessageTypeDescriptor("CustomDescriptions.Changed").Xml, null);
				Application.DoEvents();
				Assert.Contains("projects", TaskNames(shell));
				Assert.Contains("Project Inquiry", TaskNames(shell));
			}
			finally
			{
				File.WriteAllText(companyFile, original);
				// Broadcast again after restoring, so the live shell's names match the file once
				// more.
				shell.BroadcastMessageBoard.SendMessage(new MessageTypeDescriptor("CustomDescriptions.Changed").Xml, null);
			}
		}

		[Fact]
		public void CustomDescriptionTokensArePluralizedAndCapitalized()
		{
			string folder = Desk.Company("Rules");
			Directory.CreateDirectory(folder);
			// Field numbers follow array position plus one, so job is field 1, cost code field 10
			// and sales field 11, all in section 0. A separate entry gives field 1 of section 2
			// the text phase.
			string[] words = { "job", "bus", "class", "box", "batch", "company", "day", "foreman", "bay window", "cost code", "sales" };
			File.WriteAllText(Path.Combine(folder, "Company.xml"), "<Company Name=\"Rules\" Description=\"\" Type=\"Test\" SetupMode=\"false\">" +
				string.Concat(words.Select((w, i) => string.Format("<CustomDescription Field=\"{0}\" Section=\"0\" Text=\"{1}\" />", i + 1, w))) +
				"<CustomDescription Field=\"1\" Section=\"2\" Text=\"phase\" /></Company>");
			AppShellForm shell = Desk.Start("-si=" + folder);

			string response = shell.LocalMessageBoard.SendMessage(new MessageTypeDescriptor("GET_CUSTOM_TASKITEM_NAME").Xml,
				"[1P] [2P] [3P] [4P] [5P] [6P] [7P] [8P] [9P] [10A] [10I] [10F] [1.2F] [1.2PA] [99] [x] [11P] [1]/[10]");

			// Traced token by token: bus, class, box and batch take es; company becomes companies;
			// day becomes days; foreman becomes foremen; bay window becomes bay windows. [10A],
			// [10I] and [10F] give COST CODE, Cost Code and Cost code. The undefined [99] gives
			// nothing, which leaves two spaces. [x] is not a field and stays as written, and [11P]
			// leaves sales unchanged. Text between tokens, such as the slash in [1]/[10], is kept.
			Assert.Equal("jobs buses classes boxes batches companies days foremen bay windows COST CODE Cost Code Cost code Phase PHASES  x sales job/cost code",
				Sage.Xml.XmlStringEscape.UnEscape(new MessageResponseCollection(response).ReturnValue("CustomName")));
		}
	}
}
