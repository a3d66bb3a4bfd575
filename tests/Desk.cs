/*
 * Starts the shell for the tests over a private copy of the sample install and answers its dialogs
 * by polling for windows. The static constructor copies the install to a new temp folder, leaving
 * out every AppData folder. It points the TIMBERLINE_INSTALL and MONO_REGISTRY_PATH environment
 * variables at that copy and routes Trace output into Log. The copy, the environment and Log are
 * shared process-wide, which is why the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Sage.Configuration;
using Sage.UI.AppShell;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Sage.ApplicationServices.UI.Desktop.Tests
{
	/// <summary>Starts the shell as the program does, over a copy of the sample install, and answers its dialogs as a person would.</summary>
	public static class Desk
	{
		public static readonly string Install = Path.Combine(Path.GetTempPath(), "tsDesktopTests-" + Guid.NewGuid().ToString("N"));
		public static readonly List<string> Log = new List<string>();

		static Desk()
		{
			Copy(PathRegistrar.InstallFolder, Install);
			Environment.SetEnvironmentVariable("TIMBERLINE_INSTALL", Install);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Install, "Registry"));
			Trace.Listeners.Add(new LogListener());
		}

		/// <summary>
		/// The copy is recursive and skips any folder named AppData at any depth. File.Copy without
		/// overwrite throws if a target file exists, so the target must be a fresh folder, as the
		/// GUID in Install ensures.
		/// </summary>
		public static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (string folder in Directory.GetDirectories(from))
				if (Path.GetFileName(folder) != "AppData")
					Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
		}

		public static string Company(string name)
		{
			return Path.Combine(Install, "Companies", name);
		}

		/// <summary>The shell and driver of the command line, initialized; null when the load was canceled.</summary>
		public static AppShellForm Start(params string[] commandLine)
		{
			// Clearing here means log assertions only see lines written from this start onward.
			Log.Clear();
			AppShellForm shell = AppShellForm.Create(commandLine);
			return shell.LoadDriver() ? shell : null;
		}

		public static AppShellForm StartAs(string user, params string[] commandLine)
		{
			// The user is set in TIMBERLINE_USER only for this one start; the finally clears it
			// even if the start throws, so a later Start runs without it.
			Environment.SetEnvironmentVariable("TIMBERLINE_USER", user);
			try
			{
				return Start(commandLine);
			}
			finally
			{
				Environment.SetEnvironmentVariable("TIMBERLINE_USER", null);
			}
		}

		public static ShellMenuItem Menu(IAppShell shell, string id)
		{
			// A null from GetMenuItem passes through the cast as null, which lets tests assert
			// that an item is absent.
			return (ShellMenuItem)shell.MainMenu.GetMenuItem(id);
		}

		/// <summary>Once a window with this title is open, does what a person would do in it.</summary>
		public static void Answer(string title, Action<Form> answer)
		{
			// A Windows Forms timer ticks on the UI thread, and the message loop of a modal dialog
			// keeps it ticking. So it can act on a window that the test's own click is still
			// waiting on. It polls every 100 ms for the first visible open form whose title
			// matches exactly. A title that never appears leaves the timer polling.
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
				if (form != null)
				{
					// The timer is disposed before the answer runs, so a window that the answer
					// opens with the same title is not answered again.
					timer.Dispose();
					answer(form);
				}
			};
			timer.Start();
		}

		public static void ChooseCompany(string title, string folder)
		{
			Answer(title, dialog =>
			{
				Find<TextBox>(dialog, t => t.Name == "Company folder:").Text = folder;
				Click(dialog, "OK");
			});
		}

		public static void Click(Form form, string button)
		{
			Find<Button>(form, b => b.Text == button).PerformClick();
		}

		/// <summary>
		/// The search is depth first in Controls order: a control is tested before its children,
		/// the first match is returned, and null comes back when nothing matches.
		/// </summary>
		public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
		{
			foreach (Control control in parent.Controls)
			{
				T found = control as T;
				if (found != null && match(found))
					return found;
				found = Find(control, match);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Write and WriteLine each add a separate entry, so a message written in pieces spans
		/// several entries. The lock guards Log against trace writes from other threads.
		/// </summary>
		private class LogListener : TraceListener
		{
			public override void Write(string message) { lock (Log) Log.Add(message); }
			public override void WriteLine(string message) { lock (Log) Log.Add(message); }
		}
	}
}
