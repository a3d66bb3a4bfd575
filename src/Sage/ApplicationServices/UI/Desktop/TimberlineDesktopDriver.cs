/*
 * Loads the accounting extensions into a host application shell. Initialize runs a fixed chain of
 * startup steps (culture, version check, server and app-data folder checks, icons, system
 * verification, menu additions, message handlers, background process, security logon, data-folder
 * choice) and advances the shell's progress bar after each one; any step can stop the load by
 * throwing LoadCanceledException. Once loaded, the shell's local and broadcast message boards call
 * private handlers that are registered by method name: they gate menu items on security access,
 * open or create data folders, launch tasks and fill the About box. The chosen data folder and the
 * user credentials live in the shell's global data store under keys prefixed with the shell ID,
 * and every folder change in this class goes through SetShellFolder. An enterprise message board,
 * created on first use, answers data-folder questions such as validity, the last-used folder and
 * the company name.
 */
using Interop.tsObjectFactory;
using Interop.tsVersionChecker;
using Microsoft.Win32;
using Sage.Activation;
using Sage.ApplicationServices.UI;
using Sage.ApplicationServices.UI.Desktop.Internal;
using Sage.Business.CRE;
using Sage.Business.Security;
using Sage.ComponentServices;
using Sage.Configuration;
using Sage.Configuration.SSV;
using Sage.Data.CRE;
using Sage.Diagnostics;
using Sage.IO;
using Sage.Messaging;
using Sage.Security;
using Sage.UI.AppShell;
using Sage.UI.CommonDialogs;
using Sage.Xml;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using IAppShell = Sage.UI.AppShell.IAppShell;
using Process = System.Diagnostics.Process;


namespace Sage.ApplicationServices.UI.Desktop
{
	/// <summary>
	/// The class acts as the shell's app driver and as a plugin component, exposes its local
	/// message dispatcher, and receives posted-message responses through the MessageResponse
	/// setter.
	/// </summary>
	[ComponentCategory("TMBSAppDriver")]
    public class TimberlineDesktopDriver : IAppDriver, IPluginComponent, IMessageTargetDispatcherProvider, IPostMessageReturn
	{
        #region Private data members

        /// <summary>
        /// Adds the shared folder as an extra assembly-resolve directory once per type, before any
        /// instance exists, so that libraries kept there can be resolved when this class first uses
        /// them.
        /// </summary>
        static TimberlineDesktopDriver()
        {
            LibraryManager.AddSupplementaryResolveDirectory(Paths.SharedFolder);
        }

		/// <summary>
		/// Fixed component identifier returned by ID and passed as the owner argument whenever this
		/// driver creates menu items or separators.
		/// </summary>
		private readonly string _id = "6CBDE841-AD96-4344-B345-83EFC9FAFF57";
	
		/// <summary>
		/// Menu element identifiers; the command and popup ids are also the message ids registered
		/// in InitializeMessageHandlers, so renaming one side without the other leaves a menu item
		/// with no handler.
		/// </summary>
		private const string FILE_MENU = "FILE_MENU";
		private const string FILE_MENU_POPUP = "FILE_MENU_POPUP";
		private const string DATA_FOLDER_MENU = "TIMBERLINE_DATA_FOLDER_MENU";
		private const string DATA_FOLDER_MENU_POPUP = "TIMBERLINE_DATA_FOLDER_MENU_POPUP";
		private const string NEW_DATA_FOLDER_MENU = "TIMBERLINE_NEW_DATA_FOLDER_MENU";
		private const string OPEN_DATA_FOLDER_MENU = "TIMBERLINE_OPEN_DATA_FOLDER_MENU";
		/// <summary>
		/// Dialog titles passed to UserSelectsDataFolder: the first for the Open menu command, the
		/// second for the startup prompt in SelectDataFolder.
		/// </summary>
		private const string OPEN_DATA_FOLDER_TITLE = "Open Company";
        private const string SELECT_DATA_FOLDER_TITLE = "Select Company";
        /// <summary>
        /// Security administration and tools ids; SECURITY_ADMIN_TOOL_MENU is both the appended
        /// menu item id and its command message.
        /// </summary>
        private const string SECURITY_ADMIN_TOOL_MENU = "SECURITY_ADMIN_TOOL_MENU";
        private const string INTERNAL_TASK_INFO_TOOL_MENU = "INTERNAL_TASK_INFO_TOOL_MENU";
        private const string TOOLS_MENU_POPUP = "TOOLS_MENU_POPUP";
        /// <summary>
        /// Ids of the shell's own desktop items, looked up here only to show, hide or enable them
        /// by access rights.
        /// </summary>
        private const string NEW_DESKTOP_MENU = "NEW_DESKTOP_MENU";
        private const string OPEN_DESKTOP_MENU = "OPEN_DESKTOP_MENU";
        private const string SAVE_DESKTOP_MENU = "SAVE_DESKTOP_MENU";
        private const string SAVE_DESKTOP_AS_MENU = "SAVE_DESKTOP_AS_MENU";
        private const string TOOLS_MENU = "TOOLS_MENU";

        /// <summary>
        /// Activity ids passed unchanged to DefaultSecurityManager.IsAccessAllowed under the "DS"
        /// area.
        /// </summary>
        private const string TSID_FILE_NEW_DESKTOP = "1010";
        private const string TSID_FILE_OPEN_DESKTOP = "1020";
        private const string TSID_FILE_SAVE_DESKTOP = "1030";
        private const string TSID_FILE_SAVE_DESKTOP_AS = "1040";
        private const string TSID_ADD_TASKS = "3010";
        private const string TSID_ORGANIZE_TASKS = "3020";
        private const string TSID_DESKTOP_SETTINGS = "7010";

        /// <summary>
        /// Suffix added to the About box data-folder text when that folder is in setup mode; the
        /// leading spaces separate it from the path.
        /// </summary>
        private const string SETUP_MODE = "  (setup mode)";

		/// <summary>
		/// Set first in Initialize; every other member reads it and assumes it is non-null.
		/// </summary>
		private IAppShell _appshell;
        /// <summary>
        /// Created at the very start of Initialize and reset on the UI thread when a
        /// custom-descriptions change is broadcast.
        /// </summary>
        private CustomDescriptionParser _customDescriptionHandler;
		/// <summary>
		/// Backing field for the EPriseMessageBoard property, which creates the board on first
		/// read.
		/// </summary>
		private Sage.Messaging.IMessageBoard _EPriseMessageBoard;
		/// <summary>
		/// Static named mutexes kept alive for the process: the first tells whether the background
		/// process was already started, the second signals that the foreground app is up.
		/// </summary>
		private static Mutex _tsMutex;
        private static Mutex _fgMutex;
		/// <summary>
		/// Used only by the contact handler to open help files.
		/// </summary>
		private Sage.UI.Help.HelpProvider _helpProvider = new Sage.UI.Help.HelpProvider();
        /// <summary>
        /// Dispatcher on the shell's local board for menu and load messages; the one below listens
        /// on the broadcast board. Close unregisters both.
        /// </summary>
        private IMessageTargetDispatcher _messageTargetDispatcher;
        private IMessageTargetDispatcher _globalMessageTargetDispatcher;

        /// <summary>
        /// Set in Initialize's finally block, so it becomes true whether loading succeeded, was
        /// canceled or failed.
        /// </summary>
        private bool _isInitialized;

        // Originally added to prevent an install/unload issue with Flash players (perhaps others)
        private object COMObjectHackToPreventUnloadByFlashPlayerInstall;

        #endregion

        #region Public Properties
        /// <summary>
        /// Returns the fixed component identifier held in _id.
        /// </summary>
        public string ID
		{
			get { return _id; }
		}
		
		public string Name
		{
			get { return "Timberline Desktop Driver"; }
		}
		
		/// <summary>
		/// Activation descriptor naming the assembly and full type name of this class; it must be
		/// updated if either is renamed.
		/// </summary>
		public string Xml
		{
			get
			{
				return "<AppDriver ActivationType=\"DOT_NET\" Assembly=\"tsDesktopDriver\" " +
					"Type=\"Sage.ApplicationServices.UI.Desktop.TimberlineDesktopDriver\"/>";
			}
		}

        #endregion

        #region Public Methods
        /// <summary>
        /// Returns false only when a step throws LoadCanceledException, in which case the user is
        /// logged out. Any other exception is logged, the menu additions are removed, and the
        /// method still returns true, so the shell keeps running without these extensions. The
        /// order of steps matters: security credentials must be stored before SelectDataFolder,
        /// because SetShellFolder reads them to build connection info.
        /// </summary>
        public bool Initialize( IAppShell appshell )
		{
			// Rejects a null shell before any state is stored.
			ArgumentValidator.ValidateNonNullReference( appshell, "appshell", GetType().Name );
			
			_appshell = appshell;

            // Stays true unless a LoadCanceledException is caught below.
            bool loadComplete = true;
            IStatusBar statusBar = null;
            // Captured before the status bar is forced visible so that the finally block can
            // restore the caller's setting.
            bool statusBarOriginalVisibility = true;
            try
            {
                // Created before the status bar is touched; if this throws, statusBar is still
                // null, which the finally block checks for.
                _customDescriptionHandler = new CustomDescriptionParser(_appshell);

                statusBar = _appshell.StatusBar;
                statusBarOriginalVisibility = statusBar.Visible;
                statusBar.Visible = true;

                // Sets the progress range; each step below ends with one IncrementProgress call.
                statusBar.ShowProgress("Initializing Timberline extensions", 0, 10, 0, 1);

                statusBar.Text = "Initializing Culture";
                // DoEvents between steps lets the shell repaint the status text while the steps
                // run synchronously on the UI thread.
                Application.DoEvents();
                InitilizeCulture();
                statusBar.IncrementProgress();
                Application.DoEvents();

                statusBar.Text = "Verifying installed version";
                Application.DoEvents();
				// Throws LoadCanceledException only when the version checker reports an
				// incompatible client; checker errors are logged and do not stop the load.
				CheckVersion();
				statusBar.IncrementProgress();
                Application.DoEvents();

                statusBar.Text = "Validating Timberline Server Access";
                Application.DoEvents();
                // Throws a plain Exception when the system folder is missing, which goes to the
                // general catch below: the error is logged, the menus are cleaned up and the load
                // still reports success.
                ValidateServerAccess();
                statusBar.IncrementProgress();
                Application.DoEvents();

                statusBar.Text = "Validating Timberline Application Data Folder Access";
                Application.DoEvents();
                // Also throws a plain Exception, so a folder that may be virtualized is handled
                // like the server check above.
                ValidateAppDataFolderAccess();
                statusBar.IncrementProgress();
                Application.DoEvents();

                statusBar.Text = "Loading Timberline images";
                Application.DoEvents();
                AddIconsToShell();
                statusBar.IncrementProgress();
                Application.DoEvents();

                statusBar.Text = "Running Timberline System Verification";
                Application.DoEvents();
                // A failed system verification throws LoadCanceledException, so Initialize returns
                // false.
                RunSSV();
                statusBar.IncrementProgress();
                Application.DoEvents();

                statusBar.Text = "Extending menus";
                Application.DoEvents();
                // Must run before the handlers and the security step: the popup handlers and
                // SecureMainMenuAndToolBar look up the menu items added here.
                ApplyMenuExtensions();
                statusBar.IncrementProgress();
                Application.DoEvents();
                
                statusBar.Text = "Initializing Timberline message handlers";
                Application.DoEvents();
                // Binds menu commands and broadcast messages to this instance; until this runs,
                // the menu items added above have no handlers.
                InitializeMessageHandlers();
                statusBar.IncrementProgress();
                Application.DoEvents();

                statusBar.Text = "Enabling Timberline background tasks";
                Application.DoEvents();
                // Starts the background process only if no other instance holds its mutex.
                EnableBackgroundTasks();
                statusBar.IncrementProgress();
                Application.DoEvents();

                statusBar.Text = "Initializing Timberline security";
                Application.DoEvents();
                // Logs on and stores the user ID and password in the global store;
                // SecureMainMenuAndToolBar then needs the security manager initialized here.
                GetSecurityCredentials();
                SecureMainMenuAndToolBar();
                statusBar.IncrementProgress();
                Application.DoEvents();

                statusBar.Text = "Initializing Timberline data folder";
                Application.DoEvents();
                // Runs last because SetShellFolder sends catalog, data-folder and title messages
                // that assume menus, handlers and credentials are in place; a cancel here becomes
                // LoadCanceledException.
                SelectDataFolder();
                statusBar.IncrementProgress();
                Application.DoEvents();

                //Add the handler to tweak the appshell's title before its displayed
                _appshell.BeforeWindowTitleUpdate += OnUpdateWindowTitle;
                
                // Records a key made of the shell ID plus "TimberlineDriver" with an empty value;
                // this adds the key's presence to the shared store, not any data.
                _appshell.GlobalDataStore.AddData(_appshell.ID + "TimberlineDriver", "");

                try
                {
                    // With the Adobe Flash Player, shell32 and devenum instantiate com objects that 
                    // might unload our library before all references have been released.
                    // This ends up in a crash trying to reference code that has been unloaded
                    // so we'll reference count a TS com object to keep our library loaded
                    FactoryClass factory = new FactoryClass();
                    factory.DeveloperID = "807568A0-5E88-4bfe-B856-C0240513767A";
                    // The created object is kept in a field until Close sets it to null; if
                    // creation fails, the empty catch below ignores it and loadComplete is not
                    // affected.
                    COMObjectHackToPreventUnloadByFlashPlayerInstall = factory.CreateObject("tsGoldSecurityManager.SecurityManager");
                }
                catch
                {
                    // dont't worry if this fails, it only serves to prevent 
                    // our library from being unloaded
                }
            }

            catch (LoadCanceledException)
			{
				// A canceled load reports false and logs out so that no session from
				// GetSecurityCredentials is left open.
				loadComplete = false;
                DefaultSecurityManager.Logout();
			}
            catch (System.Exception)
            {
                
                // Any step that fails without canceling ends here; the exception details are not
                // logged, only this fixed message.
                EventLogger.WriteMessage(this.GetType().Name, "Sage Desktop Extensions can not be loaded.", MessageType.Error);
                // Removes the File and Tools menu additions so that the shell is not left with
                // items whose handlers may never have been registered; each removal returns
                // quietly if its item is absent.
                RemoveMenuExtensions();
                loadComplete = true;
            }
		    finally
		    {
                // Marks initialization as finished on every path, which is what CanClose checks.
                _isInitialized = true;

                // statusBar is null if the exception came before it was read from the shell, so
                // the restore is skipped in that case.
                if (statusBar != null)
                {
                    statusBar.Visible = statusBarOriginalVisibility;
                    statusBar.Text = "";
                }
		    }
            return loadComplete;
		}

        /// <summary>
        /// Explicit interface member that always throws; this driver can only be set up through
        /// Initialize.
        /// </summary>
        void IPluginComponent.InitializeFromXml(string xml)
        {
            throw new InvalidOperationException("Xml initialization is not supported by this component");
        }

        /// <summary>
        /// Returns false only while Initialize has not reached its finally block; after any outcome
        /// of Initialize, closing is allowed.
        /// </summary>
        public bool CanClose()
        {
            bool canClose = true;

            //Timberline disallows user closing Desktop if it was cancelled from initialize
            if (!_isInitialized)
            {
                canClose = false;
            }

            return canClose;
        }

        /// <summary>
        /// Drops the COM reference, then unregisters the handlers so that no more messages reach
        /// this instance, then logs out.
        /// </summary>
        public void Close()
        {
            // Clear the COM object reference so that the library can be free'ed
            COMObjectHackToPreventUnloadByFlashPlayerInstall = null;

            // Each dispatcher is null-checked inside, so this also works when Initialize failed
            // before InitializeMessageHandlers ran.
            UnRegisterMessageHandlers();
            DefaultSecurityManager.Logout();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Only an explicit "not compatible" answer stops the load: upToDate starts true, and COM
        /// errors or other exceptions are logged and leave it true. For example, if the screen file
        /// cannot be read, the error is logged and startup continues.
        /// </summary>
        private void CheckVersion()
		{
			bool upToDate = true;
            try
            {
                VersionCheckerClass versionChecker = new VersionCheckerClass();
                if (versionChecker != null)
                {
                    // We need to find a screen in the TS Shared in order for this version
                    // check to function.
                    string path = Path.Combine( Paths.Accounting.ScreenFolder, "ts.scr" );
                    // The application version is read from the "ts.scr" screen file in the
                    // accounting screen folder.
                    ScreenReader reader = new ScreenReader( path );
                    string version = reader.ApplVersion;

                    // Compares the workstation folder against the version from the screen file;
                    // the third argument is the path of Install.exe in the install folder.
                    upToDate = versionChecker.IsClientCompatible( 
						Paths.AccountingPaths.WorkstationFolder, version, 
						Paths.AccountingPaths.InstallFolder + "\\" + "Install.exe" ); 
                }
                else
                {
                    EventLogger.WriteMessage(this.GetType().Name, "Could not create version checking component.", MessageType.Error);
                }
            }
            catch( System.Runtime.InteropServices.COMException ex )
            {
                string errorMessage = string.Format("An error occured while checking client version. Details: {0}", ex.Message);
                EventLogger.WriteMessage(this.GetType().Name, errorMessage, MessageType.Error);
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("An general error occured while checking client version. Details: {0}", ex.Message);
                EventLogger.WriteMessage(this.GetType().Name, errorMessage, MessageType.Error);
            }

			// Checked after the try block so that the cancel exception is not caught by the
			// handlers above.
			if (!upToDate)
			{
				throw new LoadCanceledException();
			}
		}

        /// <summary>
        /// Every failure path ends as LoadCanceledException: a declined logon and incompatible
        /// security throw it directly, and any other exception is traced and wrapped in one with
        /// its message. Initialize then returns false and logs out.
        /// </summary>
        private void GetSecurityCredentials()
        {
            try
            {
                // Initializes the default security manager with the shell before the compatibility
                // check and the logon dialog.
                DefaultSecurityManager.Initialize(_appshell);

                if (SecurityServices.SecurityIsCompatible())
                {
                    // Static flag on the logon helper, set before Logon is called.
                    Sage.Windows.Forms.ActivitySecurity.STO.LogonHelper.useEnforceSecurityDirect = true;
                    // The shell is passed as the owner control through an as-cast.
                    bool loginSuccessful = Sage.Windows.Forms.ActivitySecurity.STO.LogonHelper.Logon(_appshell as Control);
                    if (loginSuccessful)
                    {
                        // On success the current user's identifier and authentication token are
                        // copied into the shell's global store via SetSecurityCredentials, where
                        // UpdateCurrentConnectionInfo later reads them.
                        string userName = SecurityServices.CurrentUserIdentifier();
                        string password = SecurityServices.CurrentUserAuthenticationToken();
                        SetSecurityCredentials(userName, password);
                    }
                    else
                    {
                        // load had been cancelled. 
                        throw new LoadCanceledException(Strings.SecurityLogonCanceled);
                    }
                }
                else
                {
                    // Shows the incompatibility message to the user before canceling, because the
                    // cancel path in Initialize shows nothing.
                    MessageBox.Show(Strings.IncompatibleSecurity, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    throw new LoadCanceledException(Strings.IncompatibleSecurity);
                }
            }

            catch (LoadCanceledException ex)
            {
                InfoTrace.WriteLine(this, ex.Message);
                // Rethrows with the original stack so that the cancel reaches Initialize unchanged
                // after being traced.
                throw;
            }
            catch (Exception ex)
            {
                string message = string.Format("An error occurred retrieving Timberline security credentials. " +
                    "Details: {0}", ex.Message);
                ErrorTrace.WriteLine(this, message);
                // Wraps unexpected errors so that Initialize treats them as a cancel (returns
                // false) rather than as a general failure (returns true).
                throw new LoadCanceledException(message, ex);
            }
        }

        /// <summary>
        /// Returns the machine-scope session from the working set only when it exists and holds a
        /// "SystemConnection" object; otherwise returns null, and callers pass that null straight
        /// into CompanySecurityRole.
        /// </summary>
        private Sage.AOF.ISession GetSystemSession()
        {
            Sage.AOF.ISession session = null;
            Sage.AOF.WorkingSet ws = new Sage.AOF.WorkingSet();
            if (ws.Contains(Sage.AOF.Constants.Session, Sage.AOF.WorkingSetScope.Machine))
            {
                session = ws.GetValue(Sage.AOF.Constants.Session, Sage.AOF.WorkingSetScope.Machine) as Sage.AOF.ISession;
            }

            if (session != null && session.GetObject("SystemConnection") != null)
            {
                return session;
            }
            return null;
        }

        /// <summary>
        /// Stores both values through UpdateGlobalDataStore, so the keys become the shell ID
        /// followed by "UserID" and "Password".
        /// </summary>
        private void SetSecurityCredentials(string userName, string password)
        {
            UpdateGlobalDataStore("UserID", userName);
            UpdateGlobalDataStore("Password", password);
            
        }

        /// <summary>
        /// Event-handler overload that may be called off the UI thread. BeginInvoke queues this
        /// same method on the shell's thread and returns at once, and the queued call then takes
        /// the else branch. It requires the shell to be a Control.
        /// </summary>
        private void SecureMainMenuAndToolBar(object sender, EventArgs e)
        {
            // this delegate can be called from a non-UI thread

            Control control = _appshell as Control;

            if (control.InvokeRequired)
            {
                control.BeginInvoke(
                    new EventHandler(this.SecureMainMenuAndToolBar),
                    new object[] { sender, e });
            }
            else
            {
                SecureMainMenuAndToolBar();
            }
        }

        /// <summary>
        /// Applies access rights to the Tools menu and the new and open desktop toolbar buttons.
        /// When the user prefers disabled items, items stay visible and Enabled follows access;
        /// otherwise Visible follows access. For example, with desktop-settings access false and
        /// security-admin access true, the Tools menu is shown in both modes.
        /// </summary>
        private void SecureMainMenuAndToolBar()
        {
            // Main Menu
            bool desktopSettingsMenuItemAccessAllowed = DefaultSecurityManager.IsAccessAllowed("DS", TSID_DESKTOP_SETTINGS);
            bool securityAdminToolMenuItemAccessAllowed = Sage.Windows.Forms.ActivitySecurity.STO.SecurityAdminHelper.AccessAllowed();
            // Looks up the Tools menu by id and then fetches it by position.
            int idx = _appshell.MainMenu.IndexOf(TOOLS_MENU);
            IParentMenuItem toolMenu = (IParentMenuItem)_appshell.MainMenu.Item(idx);

            // The Tools menu counts as accessible if either of its gated items is.
            if (DefaultSecurityManager.UserPrefersDisabled())
            {
                toolMenu.Visible = true;
                toolMenu.Enabled = desktopSettingsMenuItemAccessAllowed ||
                                   securityAdminToolMenuItemAccessAllowed;
            }
            else
            {
                toolMenu.Visible = desktopSettingsMenuItemAccessAllowed ||
                                securityAdminToolMenuItemAccessAllowed;
            }

            // Main ToolBar  
            bool newDeskMenuItemAccessAllowed = DefaultSecurityManager.IsAccessAllowed("DS", TSID_FILE_NEW_DESKTOP);
            // Both toolbar rights are checked under the "DS" area with the same ids that
            // FileMenuPopupHandler uses for the matching menu items.
            bool openDeskMenuItemAccessAllowed = DefaultSecurityManager.IsAccessAllowed("DS", TSID_FILE_OPEN_DESKTOP );
 
            

            // New Features toolbar buttons
            int newDeskBtn = _appshell.ToolBar.IndexOf(NEW_DESKTOP_MENU);
            // The toolbar buttons are looked up by the same ids as the shell's File menu desktop
            // items.
            IToolBarButton newDeskToolbarBtn = (IToolBarButton)_appshell.ToolBar.Item(newDeskBtn);

            int openDeskBtn = _appshell.ToolBar.IndexOf(OPEN_DESKTOP_MENU);
            IToolBarButton openDeskToolbarBtn = (IToolBarButton)_appshell.ToolBar.Item(openDeskBtn);
            
            // Disabled-preference mode: buttons are always visible and their Enabled state
            // reflects access.
            if (DefaultSecurityManager.UserPrefersDisabled())
            {
                newDeskToolbarBtn.Enabled = newDeskMenuItemAccessAllowed;
                openDeskToolbarBtn.Enabled = openDeskMenuItemAccessAllowed;

                newDeskToolbarBtn.Visible = true;
				openDeskToolbarBtn.Visible = true;
            }
            else
            {
                // Hide mode sets only Visible and leaves Enabled as it was.
                newDeskToolbarBtn.Visible = newDeskMenuItemAccessAllowed;
                openDeskToolbarBtn.Visible = openDeskMenuItemAccessAllowed;
            }
            
        }
        
        /// <summary>
        /// Keys are the shell ID followed by the given name; for example, with shell ID "S1", the
        /// key "DataFolder" is stored as "S1DataFolder". The Contains check picks Update or Add so
        /// that repeated calls overwrite the value instead of adding a duplicate key.
        /// </summary>
        private void UpdateGlobalDataStore( string key, string key_val )
        {
            if ( _appshell.GlobalDataStore.Contains( _appshell.ID + key ) )
            {
                _appshell.GlobalDataStore.UpdateData( _appshell.ID + key, key_val );
            }
            else
            {
                _appshell.GlobalDataStore.AddData( _appshell.ID + key, key_val );
            }
        }

        /// <summary>
        /// Decides the startup data folder. The start-in folder is used if the enterprise board
        /// calls it valid; otherwise the last-used folder is used if "use last" is on, the last
        /// folder is non-empty and the user can access its company; otherwise the user picks one in
        /// a dialog. Every failure, including a canceled dialog, leaves as LoadCanceledException,
        /// and only non-cancel errors are logged and shown.
        /// </summary>
        private void SelectDataFolder()
		{
			try
			{
                // The start-in folder can be null when ValidateStartinPath falls back and no
                // common folder is registered; it is still sent as the Folder property.
                string startinFolder = GetStartinFolder();
				
				// Ask the EPrise, whether or not the folder is valid
                XmlAsNamedProperties props = new XmlAsNamedProperties();
                props.SetPropertyValue("Folder", startinFolder);
                // Builds the DATAFOLDER_ISVALID request with the folder as a named property; the
                // answer comes back in ReturnValue.
                string messageID = MTDXmlProps.MakeMessage(EnterpriseMessageIds.DATAFOLDER_ISVALID, props);
				EnterpriseMessageResponse response = new EnterpriseMessageResponse(
					EPriseMessageBoard.SendMessage(messageID, null) );
				response.ThrowExceptionIfErrorExists();
				// Case-insensitive comparison, so "True" or "TRUE" also accept the folder.
				if(string.Compare(response.ReturnValue, "true", true) == 0)
				{
                    SetShellFolder(startinFolder);
				}
				else
				{
					IMessageTypeDescriptor descriptor = new MessageTypeDescriptor(
						EnterpriseMessageIds.DATAFOLDER_USELAST );
					// Asks whether the last-used folder should be reopened.
					response = new EnterpriseMessageResponse(EPriseMessageBoard.SendMessage( descriptor.Xml, null ));
					response.ThrowExceptionIfErrorExists();
					bool useLast = (string.Compare(response.ReturnValue, "true", true) == 0);

					descriptor = new MessageTypeDescriptor(
						EnterpriseMessageIds.DATAFOLDER_GETLAST );
					// Fetches the last-used folder; the return value is XML-escaped and is
					// unescaped below.
					response = new EnterpriseMessageResponse(EPriseMessageBoard.SendMessage( descriptor.Xml, null ));
					response.ThrowExceptionIfErrorExists();
					string lastFolder = XmlStringEscape.UnEscape(response.ReturnValue);
					// The session may be null when no machine-scope system connection exists.
					CompanySecurityRole securityServices = new CompanySecurityRole(GetSystemSession());
                    Interop.tsDataFolder.DataFolderClass tsDataFolder = new Interop.tsDataFolder.DataFolderClass();
                    // The conditions short-circuit left to right, so the company name is looked up
                    // and access is checked only for a non-empty last folder when "use last" is
                    // on.
                    if (useLast == true && lastFolder != null && String.Compare(lastFolder, String.Empty) != 0 &&
                        securityServices.CurrentUserCanAccessCompany(tsDataFolder.GetCompanyName(lastFolder), lastFolder) == true)
					{
                        SetShellFolder(lastFolder);
					}
					else if(!UserSelectsDataFolder(SELECT_DATA_FOLDER_TITLE))
					{
						// This exact message marks a user cancel; the catch below compares against
						// it, so the two strings must stay identical.
						throw new Exception("Open folder canceled");
					}
				}
			}
			catch(Exception e)
			{
				// Cancels skip logging and the message box; any other error is logged and shown.
				if(e.Message != "Open folder canceled" )
				{
					string errorMessage = string.Format("An error occurred selecting a Data Folder. Details: {0}", e.Message);
					EventLogger.WriteMessage( "Desktop Driver", errorMessage, MessageType.Error );
					MessageBox.Show(errorMessage, "Timberline Office Desktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}

				// Cancels and errors alike become LoadCanceledException, so Initialize returns
				// false and logs out.
				throw new LoadCanceledException(e.Message);

			}
        }

        /// <summary>
        /// Shows the data-folder dialog through the enterprise board, passing the shell's window
        /// handle as the attachment. It returns true only when the dialog result is OK, after the
        /// chosen folder has been applied; enterprise errors are thrown, not returned.
        /// </summary>
        private bool UserSelectsDataFolder(string dlgTitle)
		{
		    bool useFolder = false;

			XmlAsNamedProperties props = new XmlAsNamedProperties();
			props.SetPropertyValue(EnterpriseMessageBoard.DIALOG_TITLE, dlgTitle);
			string messageID = MTDXmlProps.MakeMessage(EnterpriseMessageIds.SELECT_DATAFOLDER_DLG, props);

			EnterpriseMessageResponse response = new EnterpriseMessageResponse(
				EPriseMessageBoard.SendMessage(messageID, _appshell.WindowHandle));
			response.ThrowExceptionIfErrorExists();

			if (response.Result == DialogResult.OK)
            {
                // The return value is XML-escaped, so it is unescaped before being used as a path.
                SetShellFolder(XmlStringEscape.UnEscape(response.ReturnValue));
                useFolder = true;
            }
            
            return useFolder;
		}

        /// <summary>
        /// The only place that records a new data folder. It saves the folder as last-used on the
        /// enterprise board, stores it in the global store, republishes connection info using the
        /// stored credentials, and then sends the three local messages in order. The title refresh
        /// comes after the store update, so OnUpdateWindowTitle reads the new folder.
        /// </summary>
        private void SetShellFolder(string folder)
        {
            XmlAsNamedProperties props = new XmlAsNamedProperties();
            props.SetPropertyValue("Folder", folder);
            string messageID = MTDXmlProps.MakeMessage(EnterpriseMessageIds.DATAFOLDER_SETLAST, props);

            EnterpriseMessageResponse response = new EnterpriseMessageResponse(
                EPriseMessageBoard.SendMessage(messageID, null));
            // Stops before touching local state if the enterprise board rejected the folder.
            response.ThrowExceptionIfErrorExists();
            
            UpdateGlobalDataStore("DataFolder", folder);
            UpdateCurrentConnectionInfo(folder);

            // Signal a catalog update now that the Folder and Connection info are set.
            // Use localMB so client projects referring to other tasks in the project 
            // can catch the update appropriately.

            SendMessage(tsAppShellMessages.RELOAD_CATALOG, null);
            // Errors from these local messages are only logged by SendMessage, so the folder
            // change still completes.
            SendMessage("DATA_FOLDER_CHANGED", null);
            
            SendMessage(tsAppShellMessages.REFRESH_WINDOW_TITLE, null);
        }
        /// <summary>
        /// The user ID and password come from the global store and are null if they were never
        /// stored. The method sets the process-wide accounting and system connection info, then
        /// reads the folder's company name and publishes a company connection for it.
        /// </summary>
        private void UpdateCurrentConnectionInfo(string dataFolder)
        {
            string userId = RetrieveStringFromGlobalDataStore("UserID");
            string password = RetrieveStringFromGlobalDataStore("Password");

            //Store connections for the business libraries
            CurrentConnectionInfo.SetAccountingInfo( new AccountingConnectionInfo(dataFolder, userId, password));
            CurrentConnectionInfo.SetSystemInfo( new SystemConnectionInfo( userId, password));

            //Publish the connection information for the Data Folder.
            Interop.tsDataFolder.DataFolderClass tsDataFolder = new Interop.tsDataFolder.DataFolderClass();
            string companyName = "";
            string description = "";
            Interop.tsDataFolder.DataFolderType dataFolderType;
            // Only the company name is used; the description and folder type are read but ignored.
            tsDataFolder.GetDataFolderInformation(dataFolder, out companyName, out description, out dataFolderType);
            Sage.Business.CRE.CompanyManagementService cmService = new Sage.Business.CRE.CompanyManagementService();
            cmService.PublishCompanyConnection(companyName, dataFolder, userId, password);
        }

        /// <summary>
        /// Returns null when the prefixed key is absent; a stored value that is not a string makes
        /// the cast throw.
        /// </summary>
        private string RetrieveStringFromGlobalDataStore(string key)
        {
            string val = null;

            if (_appshell.GlobalDataStore.Contains(_appshell.ID + key))
            {
                val = (string)_appshell.GlobalDataStore.GetData(_appshell.ID + key);
            }
            return val;
        }
        
		/// <summary>
		/// Loads the eight icons under fixed logical names. A missing resource throws, and the
		/// wrapped exception reaches Initialize's general catch, so the load continues without the
		/// extensions.
		/// </summary>
		private void AddIconsToShell()
		{
			try
			{
				// Resource names are the embedded manifest names (namespace plus Res folder plus
				// file name) and must match the project's embedded files exactly.
				AddIconToShell("Sage.ApplicationServices.UI.Desktop.Res.Task.ico", "TimberlineTask");
				AddIconToShell("Sage.ApplicationServices.UI.Desktop.Res.TaskDim.ico", "TimberlineDisabledTask");
				AddIconToShell("Sage.ApplicationServices.UI.Desktop.Res.Inquiry.ico", "Inquiry");
				AddIconToShell("Sage.ApplicationServices.UI.Desktop.Res.InquiryDim.ico", "InquiryDim");
				AddIconToShell("Sage.ApplicationServices.UI.Desktop.Res.LoadPRNFile.ico", "PRNFile");
				AddIconToShell("Sage.ApplicationServices.UI.Desktop.Res.LoadPrnFileDim.ico", "PRNFileDim");
				AddIconToShell("Sage.ApplicationServices.UI.Desktop.Res.PlayMacro.ico", "Macro");
				AddIconToShell("Sage.ApplicationServices.UI.Desktop.Res.PlayMacroDim.ico", "MacroDim");
			}
			catch(Exception e)
			{
				string errorMessage = string.Format("An error occurred initializing Timberline icons. Details: {0}", e.Message);
				throw new Exception(errorMessage, e);
			}
		}

		/// <summary>
		/// GetManifestResourceStream returns null for an unknown name, which makes the Icon
		/// constructor throw. The icon's handle goes to the shell's image list, and the index the
		/// shell returns is passed back unused by AddIconsToShell.
		/// </summary>
		private int AddIconToShell(string iconResource, string logicalName)
		{
			System.Drawing.Icon icon = new System.Drawing.Icon(
				System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(iconResource));
			return _appshell.ImageManager.AddIconToImageList(logicalName, icon.Handle);	
		}

        /// <summary>
        /// Applies the File, Tools and Help additions in that order; a failure wraps the original
        /// exception and propagates to Initialize's general catch.
        /// </summary>
        private void ApplyMenuExtensions()
        {
            try
            {
                ApplyFileMenuExtensions();
                ApplyToolsMenuExtensions();
                ApplyHelpMenuExtensions();
            }
            catch(Exception e)
            {
                string errorMessage = string.Format("An error occurred applying Timberline menu extensions. Details: {0}", e.Message);
                throw new Exception(errorMessage, e);
            }
        }

        /// <summary>
        /// Called from Initialize's catch block, so errors here are only logged; rethrowing would
        /// escape Initialize.
        /// </summary>
        private void RemoveMenuExtensions()
        {
            try
            {
                RemoveFileMenuExtensions();
                RemoveToolsMenuExtensions();
                RemoveHelpMenuExtensions();
            }
            catch (Exception e)
            {
                string errorMessage = string.Format("An error occurred removing Timberline menu extensions. Details: {0}", e.Message);
                EventLogger.WriteMessage(this.GetType().Name, errorMessage, MessageType.Error);
            }
        }

		/// <summary>
		/// Inserts a "&amp;Company" submenu at position 5 of the File menu and a separator at
		/// position 6, directly after it; RemoveFileMenuExtensions relies on that adjacency. The
		/// submenu's popup message id routes its opening to DataFolderPopupHandler.
		/// </summary>
		private void ApplyFileMenuExtensions()
		{
			IParentMenuItem fileMenu = (IParentMenuItem) _appshell.MainMenu.GetMenuItem(FILE_MENU);
			IMenuElementFactory menuFactory = (IMenuElementFactory) _appshell.MainMenu;

			IParentMenuItem dataFolderMenu = menuFactory.CreateParentMenuItem("&Company", _id, DATA_FOLDER_MENU);
			// The fixed position assumes the shell's File menu already has at least five items.
			fileMenu.insertAt(dataFolderMenu,5);
			dataFolderMenu.PopupMessageId = DATA_FOLDER_MENU_POPUP;

			//Create new data folder menu item
			IMenuItem newDataFolder = menuFactory.CreateMenuItem("&New Company...", NEW_DATA_FOLDER_MENU, _id, NEW_DATA_FOLDER_MENU);
			dataFolderMenu.Append(newDataFolder);

			//Create open data folder menu item
			IMenuItem openDataFolder = menuFactory.CreateMenuItem("&Open Company...", OPEN_DATA_FOLDER_MENU, _id, OPEN_DATA_FOLDER_MENU);
			dataFolderMenu.Append(openDataFolder);

			fileMenu.insertAt( menuFactory.CreateSeparator(_id), 6);
		}

		/// <summary>
		/// Removes the separator at idx+1 before the submenu at idx, so the submenu's index is
		/// still correct when it is removed. For example, with the submenu at 5, position 6 is
		/// removed first and then position 5. If the submenu is absent, nothing is removed.
		/// </summary>
		private void RemoveFileMenuExtensions()
		{
			IParentMenuItem fileMenu = (IParentMenuItem) _appshell.MainMenu.GetMenuItem(FILE_MENU);
			int idx = fileMenu.IndexOf(DATA_FOLDER_MENU);
			if (idx < 0)
			{
				return;
			}
			fileMenu.RemoveAt(idx+1);
			fileMenu.RemoveAt(idx);
		}

		private void RemoveHelpMenuExtensions()
		{
		}

		private void ApplyHelpMenuExtensions()
		{
		}

		/// <summary>
		/// Appends the security administration item at the end of the shell's Tools menu.
		/// </summary>
		private void ApplyToolsMenuExtensions()
        {
            IParentMenuItem mainToolsMenu = (IParentMenuItem)_appshell.MainMenu.GetMenuItem(TOOLS_MENU);
            IMenuItem securityAdminMenuItem = ((IMenuElementFactory)_appshell.MainMenu).CreateMenuItem("&Security Administration", SECURITY_ADMIN_TOOL_MENU, _id, SECURITY_ADMIN_TOOL_MENU);
            mainToolsMenu.Append(securityAdminMenuItem);
            
        }

        /// <summary>
        /// Finds the item by id and removes it; if it was never added, the method returns without
        /// changes.
        /// </summary>
        private void RemoveToolsMenuExtensions()
        {
            IParentMenuItem toolsMenu = (IParentMenuItem)_appshell.MainMenu.GetMenuItem(TOOLS_MENU);
            int idx = toolsMenu.IndexOf(SECURITY_ADMIN_TOOL_MENU);
            if (idx < 0)
            {
                return;
            }
            toolsMenu.RemoveAt(idx);
        }
		#endregion Menu methods

        #region IAppDriver messaging functions
        /// <summary>
        /// Sends synchronously on the shell's local board and parses the returned XML; each error
        /// response is logged, none is thrown, so callers continue after a failed message.
        /// </summary>
        private void SendMessage(string messageID, object attachment)
        {
            IMessageTypeDescriptor desc = new MessageTypeDescriptor(messageID);
            string retVal = _appshell.LocalMessageBoard.SendMessage(desc.Xml, attachment);

            MessageResponseCollection response = new MessageResponseCollection(retVal);
            if (response.ErrorCount > 0)
            {
                foreach (ErrorResponse error in response.Errors)
                {
                    string message = string.Format("An error occurred sending a message. Details: {0}",
                        error.Message);
                    EventLogger.WriteMessage(this.GetType().Name, message, MessageType.Error);
                }
            }
        }

        /// <summary>
        /// Posts asynchronously on the local board and passes this driver, which implements
        /// IPostMessageReturn, as the third argument.
        /// </summary>
        private void PostMessage(string messageID, object attachment)
        {
            IMessageTypeDescriptor desc = new MessageTypeDescriptor(messageID);
            _appshell.LocalMessageBoard.PostMessage(desc.Xml, attachment, this);

        }

        /// <summary>
        /// Binds message ids to handler methods by name string; the compiler does not check these
        /// names, so renaming a handler breaks its binding. Handlers take (string, object). Menu
        /// commands, popups and load completion use the local board; custom-description, security
        /// and data-folder notifications use the broadcast board.
        /// </summary>
        private void InitializeMessageHandlers()
        {
            try
            {
                _messageTargetDispatcher = new MessageTargetDispatcher(_appshell.LocalMessageBoard);
                //Register the menu popup handlers
                _messageTargetDispatcher.RegisterMessageTargetDelegate(FILE_MENU_POPUP, this, "FileMenuPopupHandler");
                _messageTargetDispatcher.RegisterMessageTargetDelegate(DATA_FOLDER_MENU_POPUP, this, "DataFolderPopupHandler");
                _messageTargetDispatcher.RegisterMessageTargetDelegate(NEW_DATA_FOLDER_MENU, this, "NewDataFolderHandler");
                _messageTargetDispatcher.RegisterMessageTargetDelegate(OPEN_DATA_FOLDER_MENU, this, "OpenDataFolderHandler");

                // Security
                _messageTargetDispatcher.RegisterMessageTargetDelegate(SECURITY_ADMIN_TOOL_MENU, this, "SecurityAdminToolHandler");
                _messageTargetDispatcher.RegisterMessageTargetDelegate(TOOLS_MENU_POPUP, this, "ToolsMenuPopupHandler");

                // Internal Testing
                _messageTargetDispatcher.RegisterMessageTargetDelegate(INTERNAL_TASK_INFO_TOOL_MENU, this, "TaskInformationHandler");

                // Help
                _messageTargetDispatcher.RegisterMessageTargetDelegate("CONTACT_TIMBERLINE_MENU", this, "ContactTimberlineHandler");
                _messageTargetDispatcher.RegisterMessageTargetDelegate("SHOW_TIMBERLINE_HOME_PAGE_MENU", this, "ShowTimberlineHomePageHandler");
                _messageTargetDispatcher.RegisterMessageTargetDelegate("SHOW_TIMBERLINE_SERVICES_MENU", this, "ShowTimberlineServicesHandler");
                _messageTargetDispatcher.RegisterMessageTargetDelegate("SHOW_KNOWLEDGEBASE_MENU", this, "ShowKnowledgebaseHandler");
                _messageTargetDispatcher.RegisterMessageTargetDelegate("SHOW_TIMBERLINE_USERS_GROUP_MENU", this, "ShowUsersGroupHandler");
                _messageTargetDispatcher.RegisterMessageTargetDelegate("SHOW_WHATS_NEW_AT_TIMBERLINE_MENU", this, "ShowWhatsNewHandler");
                _messageTargetDispatcher.RegisterMessageTargetDelegate("GetAboutBoxData", this, "GetAboutBoxData");
                // The load-complete message triggers the setup-mode check in OnAppLoadComplete.
                _messageTargetDispatcher.RegisterMessageTargetDelegate(tsAppShellMessages.APP_LOAD_COMPLETE, this, "OnAppLoadComplete");

                // A second dispatcher listens on the broadcast board, which carries messages from
                // outside this shell's local board.
                _globalMessageTargetDispatcher = new MessageTargetDispatcher(_appshell.BroadcastMessageBoard);

                // Custom Descriptions
                _globalMessageTargetDispatcher.RegisterMessageTargetDelegate("CustomDescriptions.Changed", this, "OnChangeCustomDescriptions");

                // Security
                _globalMessageTargetDispatcher.RegisterMessageTargetDelegate(
                    "Security.Login",
                    this, "OnSecurityLoginNeeded");
                _globalMessageTargetDispatcher.RegisterMessageTargetDelegate(
                    "Security.DisplaySettingsChanged",
                    this, "OnSecurityDisplaySettingsChanged");

                _globalMessageTargetDispatcher.RegisterMessageTargetDelegate(
                    "System.DataFolderInfoChanged",
                    this, "OnDataFolderInfoChanged");
            }
            catch (Exception e)
            {
                string errorMessage = string.Format("An error occurred initializing Timberline message handlers. Details: {0}", e.Message);
                // A failed registration is wrapped and reaches Initialize's general catch, which
                // removes the menu additions.
                throw new Exception(errorMessage, e);
            }
        }

        /// <summary>
        /// Shows the create-folder dialog through the enterprise board with the shell's window
        /// handle. On OK it applies the new folder and runs the setup-mode check. Enterprise errors
        /// are thrown out of the handler rather than caught here.
        /// </summary>
        private void NewDataFolderHandler(string message, object attachment)
        {
            IMessageTypeDescriptor descriptor = new MessageTypeDescriptor(
                EnterpriseMessageIds.CREATE_DATAFOLDER_DLG);
            EnterpriseMessageResponse response = new EnterpriseMessageResponse(
                EPriseMessageBoard.SendMessage(descriptor.Xml, _appshell.WindowHandle));
            response.ThrowExceptionIfErrorExists();
            if (response.Result == DialogResult.OK)
            {
                SetShellFolder(XmlStringEscape.UnEscape(response.ReturnValue));

                // Check to see if we are in Setup Mode and invoke the 
                // Typical Business Setup.
                InvokeCustomTasks();
            }
        }

        /// <summary>
        /// Unlike NewDataFolderHandler, this catches every error, logs it and shows it in a message
        /// box titled with the application's name.
        /// </summary>
        private void OpenDataFolderHandler(string message, object attachment)
        {
            try
            {
                if (UserSelectsDataFolder(OPEN_DATA_FOLDER_TITLE))
                {
                    // Check to see if we are in Setup Mode and invoke the 
                    // Typical Business Setup.
                    InvokeCustomTasks();
                }
            }
            catch (Exception e)
            {
                string errorMessage = string.Format("An error occurred selecting a new Timberline Data Folder. Details: {0}", e.Message);
                EventLogger.WriteMessage(this.GetType().Name, errorMessage, MessageType.Error);
                // The caption comes from the shell's ApplicationInfo "Name" property.
                MessageBox.Show(errorMessage, (string)_appshell.ApplicationInfo.GetPropertyValue("Name"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The attachment is the opening File menu. The Company submenu is checked with Contains
        /// first because it may have been removed after a failed load; the desktop items are then
        /// gated under the "DS" area with the same visible-or-enabled rule used throughout this
        /// class.
        /// </summary>
        void FileMenuPopupHandler(string message, object attachment)
        {
            IParentMenuItem Menu = (IParentMenuItem)attachment;
            if (Menu != null)
            {
                //Data Folder Menu
                if (Menu.Contains(DATA_FOLDER_MENU))
                {
                    int index = Menu.IndexOf(DATA_FOLDER_MENU);
                    IParentMenuItem DataFolderMenu = (IParentMenuItem)Menu.Item(index);
                    
                    // Activity ids checked under the "TS" area; DataFolderPopupHandler uses the
                    // same pair, so both must change together.
                    string NewDataFolderTSID = "1100";
                    string OpenDataFolderTSID = "1110";

                    bool openDataFolderAccess = DefaultSecurityManager.IsAccessAllowed("TS", OpenDataFolderTSID);
                    bool newDataFolderAccess = DefaultSecurityManager.IsAccessAllowed("TS", NewDataFolderTSID);

                    if (DefaultSecurityManager.UserPrefersDisabled())
                    {
                        DataFolderMenu.Visible = true;
                        // The submenu stays usable if either child item is allowed.
                        DataFolderMenu.Enabled = openDataFolderAccess ||
                                                 newDataFolderAccess;
                    }
                    else
                    {
                        DataFolderMenu.Visible = openDataFolderAccess ||
                                                 newDataFolderAccess;
                    }
                }

                //Main File Menu Items Desktop control
                int idx = Menu.IndexOf(NEW_DESKTOP_MENU);
                // The New, Open and Save As desktop items are looked up by id; Save Desktop is not
                // changed here.
                IMenuItem newDesktopMenuItem = (IMenuItem)Menu.Item(idx);

                idx = Menu.IndexOf(OPEN_DESKTOP_MENU);
                IMenuItem openDesktopMenuItem = (IMenuItem)Menu.Item(idx);

                idx = Menu.IndexOf(SAVE_DESKTOP_AS_MENU);
                IMenuItem saveDesktopAsMenuItem = (IMenuItem)Menu.Item(idx);

                bool newDesktopAccessAllowed = DefaultSecurityManager.IsAccessAllowed("DS", TSID_FILE_NEW_DESKTOP);
                bool openDesktopAccessAllowed = DefaultSecurityManager.IsAccessAllowed("DS", TSID_FILE_OPEN_DESKTOP);
                bool saveDesktopAsAccessAllowed = DefaultSecurityManager.IsAccessAllowed("DS", TSID_FILE_SAVE_DESKTOP_AS);
                
                if (DefaultSecurityManager.UserPrefersDisabled())
                {
                    newDesktopMenuItem.Enabled = newDesktopAccessAllowed;
                    openDesktopMenuItem.Enabled = openDesktopAccessAllowed;
                    saveDesktopAsMenuItem.Enabled = saveDesktopAsAccessAllowed;
					
                    newDesktopMenuItem.Visible = true;
                    openDesktopMenuItem.Visible = true;
                    saveDesktopAsMenuItem.Visible = true;
                }
                else
                {
					newDesktopMenuItem.Visible = newDesktopAccessAllowed;
					openDesktopMenuItem.Visible = openDesktopAccessAllowed;
					saveDesktopAsMenuItem.Visible = saveDesktopAsAccessAllowed;
                }
            }
        }

        /// <summary>
        /// Runs when the Company submenu opens. It first applies access rights, then, if the shell
        /// reports any active task, disables each item that is visible and that the user can
        /// access. For example, with open access true and one running task, Open stays visible but
        /// is disabled; with access false in disabled mode, it stays disabled whatever the task
        /// count.
        /// </summary>
        void DataFolderPopupHandler(string message, object attachment)
		{
			IParentMenuItem Menu = (IParentMenuItem) attachment;
			
			int OpenIndex = Menu.IndexOf(OPEN_DATA_FOLDER_MENU);
			int NewIndex = Menu.IndexOf(NEW_DATA_FOLDER_MENU);
			
			IMenuItem openDataFolderMenuItem = (IMenuItem) Menu.Item(OpenIndex);
			IMenuItem newDataFolderMenuItem = (IMenuItem) Menu.Item(NewIndex);

            // Same "TS" activity ids as in FileMenuPopupHandler.
            string NewDataFolderTSID = "1100";
            string OpenDataFolderTSID = "1110";

            bool openDataFolderAccess = DefaultSecurityManager.IsAccessAllowed("TS", OpenDataFolderTSID);
            bool newDataFolderAccess = DefaultSecurityManager.IsAccessAllowed("TS", NewDataFolderTSID);

            if (DefaultSecurityManager.UserPrefersDisabled())
            {
                openDataFolderMenuItem.Enabled = openDataFolderAccess;
                newDataFolderMenuItem.Enabled = newDataFolderAccess;

                openDataFolderMenuItem.Visible = true;
                newDataFolderMenuItem.Visible = true;
            }
            else
            {
                openDataFolderMenuItem.Visible = openDataFolderAccess;
                newDataFolderMenuItem.Visible = newDataFolderAccess;
            }

            bool taskRunning = false;
            // If the shell does not expose an active-task registry, tasks count as not running.
            IActiveTaskRegistryProvider activeTaskRegProvider = _appshell as IActiveTaskRegistryProvider;
            if (activeTaskRegProvider != null)
            {
                taskRunning = (activeTaskRegProvider.ActiveTaskRegistry.Count > 0);
            }
            if (openDataFolderMenuItem.Visible)
            {
                if (openDataFolderAccess)
                {
                    openDataFolderMenuItem.Enabled = !taskRunning;
                }
            }
            if (newDataFolderMenuItem.Visible)
            {
                if (newDataFolderAccess)
                {
                    newDataFolderMenuItem.Enabled = !taskRunning;
                }
            }
		}

        /// <summary>
        /// Builds task XML for a single-window host task whose content is the security
        /// administration window, creates a task reference through a factory bound to the shell,
        /// and runs it if the factory returns one.
        /// </summary>
        void SecurityAdminToolHandler(string message, object attachment)
        {
            // create the task
           XmlDocument taskXml = CreateShellTaskXml("FB233813-83D4-4247-97FC-883C1FAA77A7",
                Strings.SecurityAdministration,
                Strings.SecurityAdministration,
                "Sage.STO.ActivitySecurity.WinForms",
                "Sage.Windows.Forms.ActivitySecurity.STO.STOSecurityAdminContentWindow");

            TaskReferenceFactory taskFactory = new TaskReferenceFactory();
            taskFactory.Initialize(_appshell);

            ITask task = taskFactory.CreateTaskReference(taskXml.OuterXml);

            if (task != null)
                task.Execute();
        }

        /// <summary>
        /// Writes the shell's catalog out as XML through CatalogWriter and then tells the user it
        /// finished.
        /// </summary>
        void TaskInformationHandler(string message, object attachment)
        {
            CatalogWriter catalog = new CatalogWriter(_appshell);
            catalog.WriteXML();
            MessageBox.Show("The catalog has been exported to an XML file on your C drive", "Finished", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Runs when the Tools menu opens and applies the same two access checks as
        /// SecureMainMenuAndToolBar, but per item instead of for the whole menu.
        /// </summary>
        void ToolsMenuPopupHandler(string message, object attachment)
        {
            IParentMenuItem Menu = (IParentMenuItem)attachment;

            if (Menu != null)
            {
                // "DESKTOP_SETTINGS_MENU" is the shell's own item id, written as a literal rather
                // than a constant.
                int idx = Menu.IndexOf("DESKTOP_SETTINGS_MENU");
                IMenuItem DesktopSettingsMenu = (Sage.UI.AppShell.IMenuItem)Menu.Item(idx);

                idx = Menu.IndexOf(SECURITY_ADMIN_TOOL_MENU);
                IMenuItem SecurityAdminMenu = (Sage.UI.AppShell.IMenuItem)Menu.Item(idx);

                bool desktopSettingsMenuItemAccessAllowed = DefaultSecurityManager.IsAccessAllowed("DS", TSID_DESKTOP_SETTINGS);
                bool securityAdminToolMenuItemAccessAllowed = Sage.Windows.Forms.ActivitySecurity.STO.SecurityAdminHelper.AccessAllowed();
                if (DefaultSecurityManager.UserPrefersDisabled())
                {
                    DesktopSettingsMenu.Enabled = desktopSettingsMenuItemAccessAllowed;
                    DesktopSettingsMenu.Visible = true;

                    SecurityAdminMenu.Enabled = securityAdminToolMenuItemAccessAllowed;
                    SecurityAdminMenu.Visible = true;
                }
                else
                {
                    DesktopSettingsMenu.Visible = desktopSettingsMenuItemAccessAllowed;
                    SecurityAdminMenu.Visible = securityAdminToolMenuItemAccessAllowed;
                }
            }
        }

        private XmlDocument CreateShellTaskXml(string id, string shortName, string longName,
           string assembly, string type)
        {
            XmlDocument XmlTaskDoc = new XmlDocument();
            XmlElement taskElement = XmlTaskDoc.CreateElement("TaskElement");
            AddAttribute(XmlTaskDoc, taskElement, "ActivationType", "DOT_NET");
            AddAttribute(XmlTaskDoc, taskElement, "Assembly", "tsShellTasks");
            AddAttribute(XmlTaskDoc, taskElement, "Type", "Sage.UI.AppShell.SDIWindowTask");
            XmlTaskDoc.AppendChild(taskElement);

            XmlElement taskInfoElement = XmlTaskDoc.CreateElement("TaskInfo");
            AddAttribute(XmlTaskDoc, taskInfoElement, "ID", id);
            AddAttribute(XmlTaskDoc, taskInfoElement, "ShortName", shortName);
            AddAttribute(XmlTaskDoc, taskInfoElement, "LongName", longName);
            AddAttribute(XmlTaskDoc, taskInfoElement, "ActivationType", "DOT_NET");
            AddAttribute(XmlTaskDoc, taskInfoElement, "Assembly", assembly);
            AddAttribute(XmlTaskDoc, taskInfoElement, "Type", type);
            AddAttribute(XmlTaskDoc, taskInfoElement, "Codebase", "[tspath://shared]");

            taskElement.AppendChild(taskInfoElement);

            return XmlTaskDoc;
        }

        /// <summary>
        /// The attribute is created from the same document that owns the element, which
        /// XmlAttributeCollection.Append requires.
        /// </summary>
        private void AddAttribute(XmlDocument doc, XmlElement element, string aName, string aValue)
        {
            XmlAttribute xmlAttr = doc.CreateAttribute(aName);
            xmlAttr.Value = aValue;
            element.Attributes.Append(xmlAttr);
        }

        /// <summary>
        /// Both arguments must be non-empty. The provider and task id are written into
        /// single-quoted attributes of a TaskInfo element in the descriptor's extended XML, and the
        /// message is sent on the local board. The return value is discarded, unlike SendMessage,
        /// which logs errors.
        /// </summary>
        private void SendActivateTaskFromProviderMessage(string provider, string taskId)
        {
            Sage.Diagnostics.ArgumentValidator.ValidateNonEmptyString(provider, "provider", this.GetType().Name);
            Sage.Diagnostics.ArgumentValidator.ValidateNonEmptyString(taskId, "taskId", this.GetType().Name);

            IMessageTypeDescriptor task = new MessageTypeDescriptor(
                tsAppShellMessages.EXECUTE_TASK_FROM_PROVIDER);

            task.ExtendedXml = String.Format(
                "<TaskInfo Provider='{0}' TaskID='{1}' />", provider, taskId );

            _appshell.LocalMessageBoard.SendMessage(task.Xml, null);
        }

        /// <summary>
        /// Opens the contents of Desktop.chm and then a named page in TservHTML.chm, both from the
        /// help folder, with the shell as the owner control.
        /// </summary>
        void ContactTimberlineHandler(string message, object attachment)
        {
            string hlpFile = string.Format("{0}\\Desktop.chm", Paths.HelpFolder);
            string supportLinkHlpFile = string.Format("{0}\\TservHTML.chm", Paths.HelpFolder);
            if (!File.Exists(supportLinkHlpFile))
            {
                supportLinkHlpFile = string.Format("{0}\\TservHTML.chm", Paths.HelpFolder);
            }

            _helpProvider.ShowHelpPageTOC((Control)_appshell, hlpFile);
            _helpProvider.ShowHelpPage((Control)_appshell, supportLinkHlpFile, "Welcome_to_Timberline.htm");

        }

        /// <summary>
        /// This handler and the four below differ only in task id; each asks the shell to run a
        /// task from the web-links provider.
        /// </summary>
        void ShowTimberlineHomePageHandler(string message, object attachment)
        {
            SendActivateTaskFromProviderMessage("WebLinksProvider.acx", "B3C08440-A010-4122-AE53-CCE4E9013546");
        }

        void ShowTimberlineServicesHandler(string message, object attachment)
        {
            SendActivateTaskFromProviderMessage("WebLinksProvider.acx", "da66751e-251f-4a17-97dc-a4de8bfba88c");
        }

        void ShowKnowledgebaseHandler(string message, object attachment)
        {
            SendActivateTaskFromProviderMessage("WebLinksProvider.acx", "A4DEE819-1292-4e45-9F2C-55A241F944F2");
        }

        void ShowUsersGroupHandler(string message, object attachment)
        {
            SendActivateTaskFromProviderMessage("WebLinksProvider.acx", "A6F7F44B-CC95-453c-8FB2-D27A2D8BC2BB");
        }

        void ShowWhatsNewHandler(string message, object attachment)
        {
            SendActivateTaskFromProviderMessage("WebLinksProvider.acx", "2E4E1619-3B1B-43c7-976A-5BD2D823C2A1");
        }

        /// <summary>
        /// The attachment must be a ReferenceReturnContainer; the filled TSApplicationData is
        /// handed back through its ReferenceValue. Values come from the screen file, the assembly
        /// versions, the global store, Client.txt, the registry, the enterprise board and the path
        /// settings. The data-folder type is queried before the setup-mode suffix is appended, so
        /// the query sees the plain path.
        /// </summary>
        void GetAboutBoxData(string message, object attachment)
        {
            string path = Path.Combine(Paths.Accounting.ScreenFolder, "ts.scr");
            ScreenReader reader = new ScreenReader(path);

            TSApplicationData aboutBoxInfo = new TSApplicationData();
            aboutBoxInfo.ProductName = "Desktop";

            // CDVersion is read twice here and once more below, and each read repeats the manifest
            // lookup; with a result of "1.2.3" the text is "1.2.3 ( 1.2.3 CD)".
            aboutBoxInfo.ProductVersion = string.Format("{0} ( {1} CD)", CDVersion, CDVersion);
            aboutBoxInfo.CDVersion = CDVersion;
            aboutBoxInfo.SuiteVersion = AssemblyFileVersion;
            aboutBoxInfo.CopyrightYears = "2012";
            // Read with the same key format that SetShellFolder writes.
            aboutBoxInfo.CurrentDataFolder = (string)_appshell.GlobalDataStore.GetData(DataFolderKey());
            aboutBoxInfo.UseDesktopBranding = true;
            aboutBoxInfo.ClientNumber = GetClientNumber();
            aboutBoxInfo.ActivationCode = reader.ActivationCode.ToString();
            // OpenSubKey opens the key read-only and returns null when it is missing; a missing
            // key or value leaves RegistrationName unset.
            RegistryKey regKey = Registry.LocalMachine;
            regKey = regKey.OpenSubKey(@"Software\Timberline\Timberline Office Desktop");
            if (regKey != null)
            {
                object registeredUser = regKey.GetValue("Registered User");
                if (registeredUser != null)
                {
                    aboutBoxInfo.RegistrationName = registeredUser.ToString();
                }
                regKey.Close();
            }
            // The screen file's use count is cast to int for the about data.
            aboutBoxInfo.UseCount = (int)reader.NumUses;
            aboutBoxInfo.LicenseRTFPath = Paths.Accounting.MiscellaneousFolderItem("license.rtf");

            IMessageTypeDescriptor descriptor = new MessageTypeDescriptor(
                EnterpriseMessageIds.DATAFOLDER_TYPE);
            EnterpriseMessageResponse response = new EnterpriseMessageResponse(
                EPriseMessageBoard.SendMessage(descriptor.Xml, aboutBoxInfo.CurrentDataFolder));
            response.ThrowExceptionIfErrorExists();
            aboutBoxInfo.DataFolderType = response.ReturnValue;

            // Runs after the type query because it changes CurrentDataFolder from a path into
            // display text.
            AppendCurrentDataFolderMode(aboutBoxInfo);
            
            // Both folders are resolved from path URLs into real paths for display.
            aboutBoxInfo.SystemFolder = PathRegistrar.ResolveUrl(Paths.Accounting.SystemFolder);
            aboutBoxInfo.ApplicationDataFolder = PathRegistrar.ResolveUrl(Paths.Accounting.ApplicationDataFolder);
            // The mode is stored as the enum value's name.
            aboutBoxInfo.SystemMode = Paths.Accounting.SystemMode.ToString();
        
            ((ReferenceReturnContainer)attachment).ReferenceValue = aboutBoxInfo;
        }

        void SetAdditionalCopyrights(TSApplicationData data)
        {
            data.ShowCypressCopyright(true);
        }
        
        /// <summary>
        /// Reads the folder's settings and, in setup mode, appends the suffix; for example,
        /// "Folder1" becomes "Folder1  (setup mode)".
        /// </summary>
        void AppendCurrentDataFolderMode(TSApplicationData data)
        {
            //Attach the setup mode indicator to the current data folder.
            DatabaseFolderSettings settings = new DatabaseFolderSettings(data.CurrentDataFolder);
            if (settings.SetupMode)
            {
                data.CurrentDataFolder += SETUP_MODE;
            }
        }

        /// <summary>
        /// Null checks allow this to run from Close even when the dispatchers were never created.
        /// </summary>
        void UnRegisterMessageHandlers()
        {
            if (_messageTargetDispatcher != null)
            {
                _messageTargetDispatcher.UnRegisterAll();
            }

            if (_globalMessageTargetDispatcher != null)
            {
                _globalMessageTargetDispatcher.UnRegisterAll();
            }
        }


        private static string ApplicationVersion
        {
            get
            {
                Version version = AssemblyConfigurationFileVersion.GetVersion( Assembly.GetEntryAssembly() );
                return version.Major + "." + version.Minor + "." + version.Build;
            }
        }

        private static string CDVersion
        {
            get
            {
                string runningCDId = string.Empty;
                Assembly assembly = Assembly.GetExecutingAssembly();
                Version version = assembly.GetName().Version;

                //Look up the Project manifest for the COM component of tbso MSI
                try
                {
                    Sage.Services.COMEnabledProductManifest manifest = new Sage.Services.COMEnabledProductManifest();
                    runningCDId = manifest.GetProductVersion("Timberline Office",
                                            version.Major + "." + version.Minor, "TS");
                }
                catch (Exception)
                {
                    runningCDId = version.Major + "." + version.Minor + "." + version.Build;
                }
                return runningCDId;
            }
        }

        /// <summary>
        /// Uses the entry assembly, meaning the host executable, not this driver. It returns its
        /// file version only when exactly one AssemblyFileVersionAttribute is found and an empty
        /// string otherwise.
        /// </summary>
        private static string AssemblyFileVersion
        {
            get
            {
                Assembly currentAssembly = Assembly.GetEntryAssembly();
                object[] customAttributes = currentAssembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true);

                if (customAttributes.Length == 1)
                {
                    return ((AssemblyFileVersionAttribute)customAttributes[0]).Version;
                }

                return "";

            }
        }
        #endregion IAppDriver messaging functions

        #region CreateMenus

        /// <summary>
        /// Creating the named mutex with initial ownership gives ownership only to the process that
        /// creates it, and createdNew is true only then, so the background executable is started at
        /// most once while this mutex exists. A second desktop instance gets createdNew false and
        /// skips the launch. The foreground mutex is created afterward on every call, and both are
        /// kept in static fields so that they stay alive.
        /// </summary>
        private void EnableBackgroundTasks()
        {
            try
            {
                // To enable the background tasks, we will use a mutex semaphore
                // The background creates the mutex that states it's ok to run.
                // The Desktop Driver was the only user so far that requires this
                // functinality, so the creation of the mutex and invokation of
                // the background process remains here.
                bool createdNew;
                _tsMutex = new Mutex( true, "TIMBERLINE.SEM", out createdNew );
                if(createdNew)
                {
                    string filename = "tsTasks.exe";
                    // The executable path is a path URL into the accounting workstation folder,
                    // resolved to a real path below.
                    string path = string.Format("tsPath://Accounting.Workstation/{0}", filename);
                    string resolvedPath = Paths.ResolveUrl(path);
                    ProcessStartInfo processStartInfo = new ProcessStartInfo(resolvedPath);

                    // Disposing the Process object releases only its handle; the started process
                    // keeps running.
                    Process.Start(processStartInfo).Dispose();

                    // This mutex is the foreground app signaling that it's up.
                    // It will be closed when this object is released.  The
                    // background app depends upon the previous mutex existance
                    // for a signal as well as this one.
                }

                // Creating the mutex here is no good to light up the background
                // tasks since the main app still may not be up at this point.
                // But since we are here at this point,we'll go ahead and create
                // the mutex.
                _fgMutex = new Mutex( true, "TIMBERLINE_FOREGROUND.SEM" );
            }

            catch (Exception ex)
            {
                // Wrapped and passed to Initialize's general catch, so a failed launch leaves the
                // shell running without the extensions.
                string errorMessage = string.Format("An error occurred initializing Timberline background tasks. Details: {0}", ex.Message);
                throw new Exception(errorMessage, ex);
            }
        }

        /// <summary>
        /// Appends " - " and the current company name to the title the shell is about to show; if
        /// the lookup fails, the title becomes, for example, "Desktop - Unknown Company".
        /// </summary>
        void OnUpdateWindowTitle(object Sender, TitleUpdateEventArgs args)
        {
            args.NewWindowTitle = args.NewWindowTitle + " - " + SelectedCompanyName();
        }

        /// <summary>
        /// Asks the enterprise board for the company name of the stored data folder and unescapes
        /// the result. It never throws: any error is logged and "Unknown Company" is returned.
        /// </summary>
        string SelectedCompanyName()
        {
            string tsCompanyName = "Unknown Company";
            try
            {
                string dataFolder = (string)_appshell.GlobalDataStore.GetData(DataFolderKey());
                XmlAsNamedProperties props = new XmlAsNamedProperties();
                props.SetPropertyValue("Folder", dataFolder );
                string messageID = MTDXmlProps.MakeMessage( EnterpriseMessageIds.DATAFOLDER_COMPANYNAME, props );
                EnterpriseMessageResponse response = new EnterpriseMessageResponse(
                    EPriseMessageBoard.SendMessage( messageID, null ) );
                response.ThrowExceptionIfErrorExists();
                tsCompanyName = XmlStringEscape.UnEscape( response.ReturnValue );
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("An error occurred retrieving the data folder company name. Details: {0}", ex.Message);
                EventLogger.WriteMessage(this.GetType().Name, errorMessage, MessageType.Error);
            }
            return tsCompanyName;
        }

        /// <summary>
        /// Must produce the same key that UpdateGlobalDataStore builds for "DataFolder", since the
        /// About box and the title read the folder through it.
        /// </summary>
        private string DataFolderKey()
        {
            return string.Format("{0}DataFolder", _appshell.ID);
        }

        /// <summary>
        /// Handles a broadcast login request. It reads UID and Password from the first Security
        /// node of the descriptor, requires both to be non-empty, and logs in with encoded values.
        /// On success the plain values are stored as credentials; on failure it logs and throws. A
        /// missing Security node makes the null-reference validation throw.
        /// </summary>
        private void OnSecurityLoginNeeded(string xmlTypeDescriptor, object argument)
        {
            Trace.WriteLine("*** OnSecurityLoginNeeded called:");

            IMessageTypeDescriptorReader typeDescriptorReader = new MessageTypeDescriptorReader(xmlTypeDescriptor);
            IMessageTypeDescriptorIterator descIterator = typeDescriptorReader.Select("//Security");
            if (descIterator.MoveNext())
            {
                string UID = descIterator.GetAttribute("UID");
                string Password = descIterator.GetAttribute("Password");

                ArgumentValidator.ValidateNonEmptyString(UID, "UID", "Desktop");
                ArgumentValidator.ValidateNonEmptyString(Password, "Password", "Desktop");

                if (DefaultSecurityManager.Login(StringEncoder.EncodeKey(UID), StringEncoder.EncodeKey(Password)))
                {
                    SetSecurityCredentials(UID, Password);
                }
                else
                {
                    string errorMessage = "An error occurred while trying to log user into the system.";
                    EventLogger.WriteMessage("Desktop", errorMessage, MessageType.Error);
                    throw new Exception(errorMessage);
                }
            }
            else
            {
                ArgumentValidator.ValidateNonNullReference(null, "Security Xml node not found", "Desktop");
            }
        }

        /// <summary>
        /// Routed through the event overload so that a broadcast arriving off the UI thread is
        /// marshaled before the menus and toolbar are changed.
        /// </summary>
        private void OnSecurityDisplaySettingsChanged(string xmlTypeDescriptor, object argument)
        {
            // security admin has changed display settings
            this.SecureMainMenuAndToolBar(this, new EventArgs());
        }

        /// <summary>
        /// Invoke blocks until the reset has run on the shell's UI thread; this requires the shell
        /// to be a Form.
        /// </summary>
        private void OnChangeCustomDescriptions(string xmlTypeDescriptor, object argument)
        {
            ((Form)_appshell).Invoke(new ResetCustomDescriptionsHandler(ResetCustomDescriptions));
        }

        private void ResetCustomDescriptions()
        {
            _customDescriptionHandler.ResetDataConnection();
        }

        /// <summary>
        /// Asks the shell to rebuild its title, which reruns OnUpdateWindowTitle and refreshes the
        /// company name.
        /// </summary>
        private void OnDataFolderInfoChanged(string xmlTypeDescriptor, object argument)
        {
            SendMessage(tsAppShellMessages.REFRESH_WINDOW_TITLE, null);
        }

        private delegate void ResetCustomDescriptionsHandler();

        /// <summary>
        /// Returns the first line of Client.txt in the miscellaneous folder, an empty string when
        /// the file is absent, or null when the file is empty, because ReadLine returns null at end
        /// of file. Read errors are traced and ignored.
        /// </summary>
        private string GetClientNumber()
        {
            string line = string.Empty;

            try
            {
                string path = Paths.Accounting.MiscellaneousFolderItem("Client.txt");
                if (File.Exists(path))
                {
                    FileStream aFile = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    StreamReader sr = new StreamReader(aFile);
                    line = sr.ReadLine();
                    sr.Close();
                    aFile.Close();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Failed to read culture from Country.txt: " + ex.Message);
            }

            return line;
        }

        /// <summary>
        /// Sets the application culture from the first line of Country.txt. The match is exact and
        /// case-sensitive, and anything unmatched (including "canada", an empty line, a null from
        /// an empty file or a missing file) falls to en-US.
        /// </summary>
        private void InitilizeCulture()
        {
            string country = string.Empty;

            try
            {
                string path = Paths.Accounting.MiscellaneousFolderItem("Country.txt");
                if (File.Exists(path))
                {
                    FileStream aFile = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    StreamReader sr = new StreamReader(aFile);
                    country = sr.ReadLine();
                    sr.Close();
                    aFile.Close();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Failed to read culture from Country.txt: " + ex.Message);
            }


            string cultureName;
            switch (country)
            {
                case "Canada":
                    cultureName = "en-CA";
                    break;

                case "Australia":
                    cultureName = "en-AU";
                    break;

                case "United States":
                default:
                    cultureName = "en-US";
                    break;
            }

            CultureInfo cultureInfo = CultureInfo.CreateSpecificCulture(cultureName);
            // Application.CurrentCulture sets the culture of the calling thread, which here is the
            // UI thread running Initialize.
            Application.CurrentCulture = cultureInfo;
        }

        #endregion
        
		#region Properties
		/// <summary>
		/// Creates the enterprise board on first read and reuses it afterward.
		/// </summary>
		private Sage.Messaging.IMessageBoard EPriseMessageBoard
		{
			get 
			{
				if(_EPriseMessageBoard == null)
				{
					_EPriseMessageBoard = new EnterpriseMessageBoard();
				}

				return _EPriseMessageBoard; 
			}
		}

        /// <summary>
        /// Null until InitializeMessageHandlers has run.
        /// </summary>
        public IMessageTargetDispatcher MessageTargetDispatcher
        {
            get { return _messageTargetDispatcher; }
        }

        /// <summary>
        /// Set-only receiver for posted-message responses: the response XML is parsed and the first
        /// error found is thrown to the caller that set it.
        /// </summary>
        public string MessageResponse
        {
            set
            {
                MessageResponseCollection col = new MessageResponseCollection(value);
                col.ThrowExceptionIfErrorExists();
            }
        }
        #endregion

        #region Custom Startin Folder Methods

        /// <summary>
        /// A failed system verification cancels the load, so Initialize returns false and logs out.
        /// </summary>
        private void RunSSV()
        {
            if ( !SSVAppStartupChecker.Exec() )
            {
                throw new LoadCanceledException( "Sage System Verifier found an invalid system setup." );
            }
        }

        /// <summary>
        /// Only checks that the accounting system folder exists; the plain Exception makes
        /// Initialize log a generic message, remove the menus and continue.
        /// </summary>
        private void ValidateServerAccess()
        {
            if (!Directory.Exists(Paths.AccountingPaths.SystemFolder))
            {
                throw new Exception("Timberline applications are not configured properly.\n" + 
                                    "If you use Timberline Office over a network, check your network connections.\n" +
                                    "If you can connect to the network, or if you do not run Timberline applications over a network,\n" +
                                    "please reinstall your Timberline software.");
            }
        }

        /// <summary>
        /// Logs the detailed message, then throws a similar one with line breaks; Initialize treats
        /// it like any other non-cancel failure.
        /// </summary>
        private void ValidateAppDataFolderAccess()
        {
            if (PathUtils.PathCanPotentiallyBeVirtualized(Paths.Accounting.ApplicationDataFolder))
            {
                string errorMessage = "Timberline application data folder may be virtualized which can cause data corruption.  " +
                                      "Make sure that you have permissions to the application data folder and that it has not been virtualized.";

                EventLogger.WriteMessage(this.GetType().Name, errorMessage, MessageType.Error);

                throw new Exception("Timberline application data folder may be virtualized which can cause data corruption.\n" +
                                    "Make sure that you have permissions to the application data folder and that it has not been virtualized.");
            }
        }
		
        /// <summary>
        /// Starts from the current directory with a trailing backslash, for example "D:\Work"
        /// becomes "D:\Work\". If that is not a data folder, it is returned unchanged, and
        /// SelectDataFolder's validity query then rejects it. A data folder is returned only when
        /// its company role exists and the user can access it; otherwise the user is warned and the
        /// registered common desktop folder is returned, or null if none is registered.
        /// </summary>
        private string ValidateStartinPath()
        {
            string startinPath = Directory.GetCurrentDirectory();
            if (!startinPath.EndsWith("\\"))
            {
                startinPath = Directory.GetCurrentDirectory() + "\\";
            }

            string companyName = "";
            Interop.tsDataFolder.DataFolderClass tsDataFolder = new Interop.tsDataFolder.DataFolderClass();
            if (!tsDataFolder.ValidDataFolder(startinPath))
            {
                return startinPath;
            }
                

            // The company name is looked up with the directory as returned, without the added
            // backslash.
            companyName = tsDataFolder.GetCompanyName(Directory.GetCurrentDirectory());
            CompanySecurityRole securityServices = new CompanySecurityRole(GetSystemSession());

            if ( securityServices.CompanyRoleExists(companyName, startinPath) &&
                 securityServices.CurrentUserCanAccessCompany(companyName, startinPath) )
            {
                return startinPath;
            }

            MessageBox.Show(string.Format(Strings.CompanySelectorDlgMsg, companyName), Strings.DesktopTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

            //Fallback on Common folders
            string xmlConfigFile = null;
            if (Sage.Configuration.PathRegistrar.IsRegistered("CommonDesktopFolder"))
            {
                xmlConfigFile = PathRegistrar.GetRegisteredPath("CommonDesktopFolder");
            }
            return xmlConfigFile;

        }

        /// <summary>
        /// A "-si=" argument whose path exists overrides the start-in folder, and the last such
        /// argument wins. ValidateStartinPath still runs first, so its warning can appear even when
        /// an override is given.
        /// </summary>
        private string GetStartinFolder()
        {
            string startinFolder = ValidateStartinPath();
            foreach ( string argument in _appshell.CommandLine)
            {
                if ( CommandlineArgumentIsStartInFolder(argument) )
                {
                    // Substring(4) drops the four-character prefix; for example, "-SI=D:\Co1"
                    // yields "D:\Co1".
                    string newStartinFolder = argument.Substring(4);
                    if ( Directory.Exists(newStartinFolder) )
                        startinFolder = newStartinFolder;
                }
            }            
            return startinFolder;
        }

        private bool CommandlineArgumentIsStartInFolder(string argument)
        {
            // The prefix test is case-insensitive, and the length check rejects a bare "-si=",
            // which would otherwise give an empty path.
            return argument.ToLower().StartsWith( "-si=" ) && argument.Length > 4;
        }

        private void OnAppLoadComplete(string xmlTypeDescriptor, object argument)
        {
            // Check to see if we are in Setup Mode and invoke the Typical Business Setup.
            InvokeCustomTasks();
        }

        /// <summary>
        /// Reads data-folder settings through the parameterless constructor and, only in setup
        /// mode, asks the shell to run a task from the common provider; otherwise it does nothing.
        /// </summary>
        private void InvokeCustomTasks()
        {
            // Check to see if we are in Setup Mode and invoke the Typical Business Setup.
            DatabaseFolderSettings settings = new DatabaseFolderSettings();

            if (settings.SetupMode)
            {
                SendActivateTaskFromProviderMessage("CommonProvider.acx", "632085B4-2F6C-4876-9B61-432E4160F898");
            }
        }

        #endregion Custom Startin Folder Methods
	}
}
