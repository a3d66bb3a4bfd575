// The start of the stand-in desktop shell: creates the shell and the driver that the command line
// names (-driver=SageAdminToolDriver for the Administration Tool; by default the Timberline Office
// Desktop), initializes it and runs the window.
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Sage.UI.AppShell;

namespace AppShell
{
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			Trace.Listeners.Add(new ConsoleTraceListener());
			Application.EnableVisualStyles();
			AppShellForm shell = AppShellForm.Create(args);
			if (!shell.LoadDriver())
				return 1;
			Application.Run(shell);
			return 0;
		}
	}
}
