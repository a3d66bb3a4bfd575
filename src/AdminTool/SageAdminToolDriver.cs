using System;
using Sage.UI.AppShell;
using Sage.Messaging;
using Sage.Activation;
using Sage.Windows.Forms.ActivitySecurity.STO;
using Sage.ApplicationServices.UI.Desktop.Internal;
using System.Windows.Forms;

namespace Sage.ApplicationServices.UI.Desktop
{
	/// <summary>
	/// Application driver for the administration tool desktop.
	/// </summary>
	internal class SageAdminToolDriver : IAppDriver, IPluginComponent
	{
		private readonly string _id = "4A1F8294-632D-4c80-8A19-B3AE906BC406";
		private const string SECURITY_ADMIN_TOOL_MENU = "SECURITY_ADMIN_TOOL_MENU";
        private const string LOGGING_TOOL_MENU = "LOGGING_TOOL_MENU";
				
		//Member variables
		private IAppShell	_appshell = null;
		IMessageTargetDispatcher _messageTargetDispatcher;
		bool bDataConnectionEstablished;

		/// <summary>
		/// default constructor
		/// </summary>
		public SageAdminToolDriver()
		{
		}

		public bool CanClose()
		{
			return true;
		}
		
		public void Close()
		{
		}

		/// <summary>
		/// The order matters. InitializeDataFolder sets bDataConnectionEstablished, which
		/// InitializeMenuExtensions reads, so the menus must come after it. Any exception,
		/// including a cancelled logon, becomes a false return.
		/// </summary>
		public bool Initialize(IAppShell appshell)
		{
			//Set member var reference for future
			this._appshell = appshell;

			try
			{
				InitializeSecurity();
				InitializeDataFolder();

				//Set callbacks for messages
				InitializeMessageHandlers();
                
				//Add my menus to main menu.
				InitializeMenuExtensions();

                _appshell.BeforeWindowTitleUpdate += new WindowTitleUpdateHandler(OnUpdateWindowTitle);

			}
			catch(Exception)
			{
				return false; //Application (Calling code) will popup message.
			}

			return true;
		}

        private void OnUpdateWindowTitle(object Sender, TitleUpdateEventArgs args)
        {
            // This keeps only the text before the first '-'. For example, "Admin - Data" becomes
            // "Admin " with the trailing space kept. A title with no '-' is unchanged.
            args.NewWindowTitle = args.NewWindowTitle.Split('-')[0];
        }

		private void InitializeMenuExtensions()
		{
			IMainMenu appMenu = _appshell.MainMenu;
			if (appMenu != null )
			{
				//Remove the View Menu, because it no longer aplies.
				IParentMenuItem viewmenu= (IParentMenuItem)appMenu.GetMenuItem("VIEW_MENU");
				if(viewmenu!=null)
				{
					viewmenu.Visible = false;
				}

				//Create the tools menu and append it to the main menu
				IParentMenuItem oToolsMenu = appMenu.CreateParentMenuItem("&Tools", _id, "TOOLS_MENU");
				appMenu.Append(oToolsMenu);

				// Create menu element and add to the TOOLS menu
				IMenuItem newMenu = appMenu.CreateMenuItem("&System Administration",SECURITY_ADMIN_TOOL_MENU, _id, SECURITY_ADMIN_TOOL_MENU);
				// The same constant is registered as a message target in
				// InitializeMessageHandlers.
				oToolsMenu.Append(newMenu);

				// The Log Viewer item is only added when a data folder was chosen in the Open
				// Company dialog.
				if(bDataConnectionEstablished)
				{
					IMenuItem logViewerMenu = appMenu.CreateMenuItem("&Log Viewer ",LOGGING_TOOL_MENU, _id, LOGGING_TOOL_MENU);
					oToolsMenu.Append(logViewerMenu);
				}
			}
		}

		private void InitializeMessageHandlers()
		{
			try
			{
				//Setup the message target dispatcher exposed by the LocalMessageBoard
				_messageTargetDispatcher = new MessageTargetDispatcher(_appshell.LocalMessageBoard);

				//Register the delegates for message handling
				_messageTargetDispatcher.RegisterMessageTargetDelegate(SECURITY_ADMIN_TOOL_MENU, this, "SecurityAdminToolHandler");
				// Handlers are bound by method name, so renaming SecurityAdminToolHandler or
				// LogViewerHandler breaks this registration.
				_messageTargetDispatcher.RegisterMessageTargetDelegate(LOGGING_TOOL_MENU, this, "LogViewerHandler");
			}
			catch(Exception e)
			{
				string msg = string.Format("An error occurred initializing Timberline message handlers. Details: {0}", e.Message);
				
				// The original exception is kept as the inner exception.
				throw new Exception(msg, e);
			}
		}

		private void InitializeSecurity()
		{
			// If the shell is not a Control, the cast yields null.
			bool result = LogonHelper.Logon(_appshell as Control);
			if(!result)
			{
				throw new LoadCanceledException(Strings.SecurityLogonCanceled);
			}
		}

		private void InitializeDataFolder()
		{
			IMessageBoard messageBoard = new EnterpriseMessageBoard();

			Sage.Xml.XmlAsNamedProperties props = new Sage.Xml.XmlAsNamedProperties();
			props.SetPropertyValue(EnterpriseMessageBoard.DIALOG_TITLE, "Open Company");

			string message = MTDXmlProps.MakeMessage(EnterpriseMessageIds.SELECT_DATAFOLDER_DLG, props);

			EnterpriseMessageResponse response =
				new EnterpriseMessageResponse(messageBoard.SendMessage(message, _appshell.WindowHandle));

			// Errors throw here. A dialog that returns anything but OK leaves the flag false
			// without throwing.
			response.ThrowExceptionIfErrorExists();

			//If data folder was selected
			if(response.Result == DialogResult.OK)
			{
				this.bDataConnectionEstablished = true;
			}

		}

		protected void SecurityAdminToolHandler(string message, object attachment)
		{
			//Create Shell Task Xml document... 
			System.Xml.XmlDocument taskXmlDoc = CreateShellTaskXml(
				"FB233813-83D4-4247-97FC-883C1FAA77A7", 
				Strings.SecurityAdministration, 
				Strings.SecurityAdministration, 
				"Sage.STO.ActivitySecurity.WinForms",
				"Sage.Windows.Forms.ActivitySecurity.STO.STOSecurityAdminContentWindow");

			//Create the task and execute it
			TaskReferenceFactory taskreferenceFactory = new TaskReferenceFactory();

			//Initialize the factory by passing it the appshell reference. 
			taskreferenceFactory.Initialize(_appshell);

			ITask newUserMgmtTask = taskreferenceFactory.CreateTaskReference(taskXmlDoc.OuterXml);

			// When no task reference is created, the handler does nothing.
			if(newUserMgmtTask != null)
			{
				//Execute the task
				newUserMgmtTask.Execute();
			}
		}

		protected void LogViewerHandler(string message, object attachment)
		{
			//Create Shell Task Xml document... 
			System.Xml.XmlDocument taskXmlDoc = CreateShellTaskXml(
				"6B8142BA-979B-4f00-A9A0-CCDAF1245D7A", 
				"Log Viewer", 
				"Log Viewer", 
				"Sage.STO.Logging",
				"Sage.STO.Logging.StoLogViewerContentWindow");

			//Create the task and execute it
			TaskReferenceFactory taskreferenceFactory = new TaskReferenceFactory();

			//Initialize the factory by passing it the appshell reference. 
			taskreferenceFactory.Initialize(_appshell);

			ITask logViewerTask = taskreferenceFactory.CreateTaskReference(taskXmlDoc.OuterXml);

			if(logViewerTask != null)
			{
				//Execute the task
				logViewerTask.Execute();
			}
		}

		/// <summary>
		/// The root always names SDIWindowTask in tsShellTasks. The TaskInfo child describes the
		/// content window it hosts. Both are built with the same id, names, assembly and type given
		/// by the caller.
		/// </summary>
		private System.Xml.XmlDocument CreateShellTaskXml(string id, string shortName, string longName, string assembly, string type)
		{
			System.Xml.XmlDocument shellTaskXml = new System.Xml.XmlDocument();

			//Step 1) Create Root Element...
			System.Xml.XmlElement taskEl = shellTaskXml.CreateElement("TaskElement");
			//Step 2) Create Attributes...
			AddAttribute(shellTaskXml, taskEl, "ActivationType", "DOT_NET");
			AddAttribute(shellTaskXml, taskEl, "Assembly", "tsShellTasks");
			AddAttribute(shellTaskXml, taskEl, "Type", "Sage.UI.AppShell.SDIWindowTask");
			//Step 3) Append to Doc...
			shellTaskXml.AppendChild(taskEl);


			//Step 1) Create Child Element...
			System.Xml.XmlElement taskInfoEl = shellTaskXml.CreateElement("TaskInfo");
			//Step 2) Create Attributes...
			AddAttribute(shellTaskXml, taskInfoEl, "ID", id);
			AddAttribute(shellTaskXml, taskInfoEl, "ShortName", shortName);
			AddAttribute(shellTaskXml, taskInfoEl, "LongName",longName);
			AddAttribute(shellTaskXml, taskInfoEl, "ActivationType", "DOT_NET");
			AddAttribute(shellTaskXml, taskInfoEl, "Assembly", assembly);
			AddAttribute(shellTaskXml, taskInfoEl, "Type",type);
			AddAttribute(shellTaskXml, taskInfoEl, "Codebase", "[tspath://shared]");
			//Step 3) Append to root element...
			taskEl.AppendChild(taskInfoEl);

			return shellTaskXml;
		}

		private void AddAttribute(System.Xml.XmlDocument doc, System.Xml.XmlElement element, string aName, string aValue)
		{
			System.Xml.XmlAttribute nextAtt = doc.CreateAttribute(aName);
			nextAtt.Value = aValue;
			element.Attributes.Append(nextAtt);
		}

		public void InitializeFromXml(string xml)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public string Name
		{
			get
			{
				return "Sage Administration Tool Desktop Driver";
			}
		}

		public string Xml
		{
			get
			{
				// This must match the full name of this class. Renaming the class or namespace
				// requires updating this string.
				return "<AppDriver ActivationType=\"DOT_NET\" Assembly=\"tsDesktopDriver\" Type=\"Sage.ApplicationServices.UI.Desktop.SageAdminToolDriver\"/>";
			}
		}
	}
}
