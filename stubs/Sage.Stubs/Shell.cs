// Stand-in for the Sage Timberline Office desktop shell (AppShell) and its shell tasks
// (tsShellTasks): a window with the shell's menus, toolbar, status bar, task catalog, global data
// store, image list and message boards, which loads one application driver and acts on the shell
// messages it sends. Task content windows and provider tasks can't be had: a shell task opens a
// plain window, and a provider task is logged.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Sage.Activation;
using Sage.ComponentServices;
using Sage.Configuration;
using Sage.Diagnostics;
using Sage.Messaging;
using Sage.UI.CommonDialogs;
using Sage.Xml;

namespace Sage.UI.AppShell
{
	public class AppShellForm : Form, IAppShell, IActiveTaskRegistryProvider
	{
		private readonly string[] _commandLine;
		private readonly ShellMainMenu _mainMenu;
		private readonly ShellToolBar _toolBar = new ShellToolBar();
		private readonly ShellStatusBar _statusBar = new ShellStatusBar();
		private readonly TreeView _catalogView = new TreeView();
		private readonly MessageBoard _localMessageBoard;
		private readonly MessageBoard _broadcastMessageBoard;
		private readonly GlobalDataStore _globalDataStore = new GlobalDataStore();
		private readonly ImageManager _imageManager = new ImageManager();
		private readonly ApplicationInfo _applicationInfo;
		private readonly Catalog _catalog = new Catalog();
		private readonly List<ITask> _activeTasks = new List<ITask>();
		private IAppDriver _driver;

		public event WindowTitleUpdateHandler BeforeWindowTitleUpdate;

		/// <summary>The shell of the driver that -driver=Name names (default: the TMBSAppDriver component).</summary>
		public static AppShellForm Create(string[] commandLine)
		{
			string driverName = commandLine.Where(a => a.StartsWith("-driver=")).Select(a => a.Substring(8)).LastOrDefault();
			Type[] types = Assembly.Load("tsDesktopDriver").GetTypes();
			Type driverType = types.First(t => typeof(IAppDriver).IsAssignableFrom(t) && (driverName == null
				? t.GetCustomAttributes(typeof(ComponentCategoryAttribute), false).Cast<ComponentCategoryAttribute>().Any(c => c.Category == "TMBSAppDriver")
				: t.Name == driverName || t.FullName == driverName));
			bool adminTool = driverType.Name == "SageAdminToolDriver";
			AppShellForm shell = new AppShellForm(commandLine, adminTool ? "Administration Tool - Sage Timberline Office" : "Timberline Office Desktop", !adminTool);
			shell._driver = (IAppDriver)Activator.CreateInstance(driverType, true);
			return shell;
		}

		private AppShellForm(string[] commandLine, string applicationName, bool withToolsMenu)
		{
			_commandLine = commandLine;
			_applicationInfo = new ApplicationInfo(applicationName);
			CreateHandle();
			_localMessageBoard = new MessageBoard(this);
			_broadcastMessageBoard = new MessageBoard(this);
			_mainMenu = new ShellMainMenu(_localMessageBoard);
			Text = applicationName;
			ClientSize = new Size(640, 420);

			AddMenu("&File", "FILE_MENU", "FILE_MENU_POPUP",
				"&New Desktop", "NEW_DESKTOP_MENU", "&Open Desktop...", "OPEN_DESKTOP_MENU", "&Save Desktop", "SAVE_DESKTOP_MENU",
				"Save Desktop &As...", "SAVE_DESKTOP_AS_MENU", "-", null, "E&xit", "EXIT_MENU");
			AddMenu("&View", "VIEW_MENU", null, "&Refresh", "VIEW_REFRESH_MENU");
			if (withToolsMenu)
				AddMenu("&Tools", "TOOLS_MENU", "TOOLS_MENU_POPUP", "Desktop &Settings...", "DESKTOP_SETTINGS_MENU",
					"Export &Task Information", "INTERNAL_TASK_INFO_TOOL_MENU");
			AddMenu("&Help", "HELP_MENU", null, "&Contact Timberline...", "CONTACT_TIMBERLINE_MENU",
				"Timberline &Home Page", "SHOW_TIMBERLINE_HOME_PAGE_MENU", "Timberline &Services", "SHOW_TIMBERLINE_SERVICES_MENU",
				"&Knowledgebase", "SHOW_KNOWLEDGEBASE_MENU", "&Users Group", "SHOW_TIMBERLINE_USERS_GROUP_MENU",
				"&What's New at Timberline", "SHOW_WHATS_NEW_AT_TIMBERLINE_MENU", "-", null, "&About...", "ABOUT_MENU");
			Menu = _mainMenu;

			_toolBar.Add("New Desktop", "NEW_DESKTOP_MENU");
			_toolBar.Add("Open Desktop", "OPEN_DESKTOP_MENU");
			_toolBar.ButtonClick += delegate(object sender, ToolBarButtonClickEventArgs e) { SendShellMessage(((ShellToolBarButton)e.Button).Id, null); };
			_catalogView.Dock = DockStyle.Fill;
			_catalogView.NodeMouseDoubleClick += delegate(object sender, TreeNodeMouseClickEventArgs e)
			{
				ICatalogTask task = e.Node.Tag as ICatalogTask;
				if (task != null) task.Task.Execute();
			};
			Controls.Add(_catalogView);
			Controls.Add(_toolBar);
			Controls.Add(_statusBar);

			MessageTargetDispatcher dispatcher = new MessageTargetDispatcher(_localMessageBoard);
			dispatcher.RegisterMessageTargetDelegate(tsAppShellMessages.RELOAD_CATALOG, this, "OnReloadCatalog");
			dispatcher.RegisterMessageTargetDelegate(tsAppShellMessages.REFRESH_WINDOW_TITLE, this, "OnRefreshWindowTitle");
			dispatcher.RegisterMessageTargetDelegate(tsAppShellMessages.REFRESH_CATALOG_TASK_NAMES, this, "OnRefreshTaskNames");
			dispatcher.RegisterMessageTargetDelegate(tsAppShellMessages.REFRESH_TASK_TEXT, this, "OnRefreshTaskNames");
			dispatcher.RegisterMessageTargetDelegate(tsAppShellMessages.REFRESH_XPTASKITEM_TEXT, this, "OnRefreshTaskNames");
			dispatcher.RegisterMessageTargetDelegate(tsAppShellMessages.EXECUTE_TASK_FROM_PROVIDER, this, "OnExecuteTaskFromProvider");
			dispatcher.RegisterMessageTargetDelegate("EXIT_MENU", this, "OnExit");
			dispatcher.RegisterMessageTargetDelegate("ABOUT_MENU", this, "OnAbout");
		}

		private ShellMenuItem AddMenu(string text, string id, string popupMessageId, params string[] items)
		{
			ShellMenuItem menu = (ShellMenuItem)_mainMenu.CreateParentMenuItem(text, "AppShell", id);
			menu.PopupMessageId = popupMessageId;
			for (int i = 0; i < items.Length; i += 2)
				menu.Append(items[i] == "-" ? _mainMenu.CreateSeparator("AppShell") : _mainMenu.CreateMenuItem(items[i], items[i + 1], "AppShell", items[i + 1]));
			_mainMenu.Append(menu);
			return menu;
		}

		public IAppDriver Driver
		{
			get { return _driver; }
		}

		/// <summary>Initializes the driver, shows its title and tells it that the load is complete.</summary>
		public bool LoadDriver()
		{
			if (!_driver.Initialize(this))
				return false;
			OnRefreshWindowTitle(null, null);
			SendShellMessage(tsAppShellMessages.APP_LOAD_COMPLETE, null);
			return true;
		}

		/// <summary>Sends a message on the local board and logs the errors that come back.</summary>
		public string SendShellMessage(string messageId, object attachment)
		{
			return Send(_localMessageBoard, messageId, attachment);
		}

		internal static string Send(IMessageBoard board, string messageId, object attachment)
		{
			string response = board.SendMessage(new MessageTypeDescriptor(messageId).Xml, attachment);
			foreach (ErrorResponse error in new MessageResponseCollection(response).Errors)
				EventLogger.WriteMessage("AppShell", messageId + ": " + error.Message, MessageType.Error);
			return response;
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			e.Cancel = _driver != null && !_driver.CanClose();
			base.OnFormClosing(e);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			if (_driver != null)
				_driver.Close();
			base.OnFormClosed(e);
		}

		private void OnExit(string message, object attachment)
		{
			Close();
		}

		private void OnAbout(string message, object attachment)
		{
			ReferenceReturnContainer container = new ReferenceReturnContainer();
			SendShellMessage("GetAboutBoxData", container);
			TSApplicationData data = container.ReferenceValue as TSApplicationData ?? new TSApplicationData { ProductName = _applicationInfo.GetPropertyValue("Name").ToString() };
			using (AboutBox about = new AboutBox(data))
				about.ShowDialog(this);
		}

		private void OnRefreshWindowTitle(string message, object attachment)
		{
			TitleUpdateEventArgs args = new TitleUpdateEventArgs();
			args.NewWindowTitle = (string)_applicationInfo.GetPropertyValue("Name");
			if (BeforeWindowTitleUpdate != null)
				BeforeWindowTitleUpdate(this, args);
			Text = args.NewWindowTitle;
		}

		private void OnReloadCatalog(string message, object attachment)
		{
			_catalog.Load(Path.Combine(PathRegistrar.InstallFolder, "Catalog.xml"), this);
			ShowCatalog();
		}

		/// <summary>Each catalog task shows the name that GET_CUSTOM_TASKITEM_NAME gives for its name as written.</summary>
		private void OnRefreshTaskNames(string message, object attachment)
		{
			foreach (CatalogTask task in _catalog.Tasks())
			{
				string response = _localMessageBoard.SendMessage(new MessageTypeDescriptor("GET_CUSTOM_TASKITEM_NAME").Xml, task.Name);
				string customName = new MessageResponseCollection(response).ReturnValue("CustomName");
				task.Text = customName == null ? task.Name : XmlStringEscape.UnEscape(customName);
			}
			ShowCatalog();
		}

		/// <summary>Runs a task of a provider listed in the install's Providers.xml.</summary>
		private void OnExecuteTaskFromProvider(string message, object attachment)
		{
			IMessageTypeDescriptorIterator info = new MessageTypeDescriptorReader(message).Select("//TaskInfo");
			info.MoveNext();
			string provider = info.GetAttribute("Provider");
			string taskId = info.GetAttribute("TaskID");
			XmlDocument providers = new XmlDocument();
			providers.Load(Path.Combine(PathRegistrar.InstallFolder, "Providers.xml"));
			XmlElement task = (XmlElement)providers.SelectSingleNode(string.Format(
				"/Providers/Provider[@Name='{0}']/Task[translate(@ID,'abcdef','ABCDEF')='{1}']", provider, taskId.ToUpperInvariant()));
			if (task == null)
				throw new ArgumentException(string.Format("The provider {0} has no task {1}.", provider, taskId));
			string ran = string.Format("Ran the task {0} ({1}) of {2} {3}", task.GetAttribute("Name"), taskId, provider, task.GetAttribute("Url")).Trim();
			EventLogger.WriteMessage("AppShell", ran, MessageType.Information);
			_statusBar.Text = ran;
		}

		private void ShowCatalog()
		{
			_catalogView.Nodes.Clear();
			foreach (ICatalogNode node in _catalog.CatalogNodes)
				_catalogView.Nodes.Add(TreeNodeOf(node));
			_catalogView.ExpandAll();
		}

		private static TreeNode TreeNodeOf(ICatalogNode node)
		{
			TreeNode treeNode = new TreeNode(node.Text);
			treeNode.Tag = node;
			ICatalogFolder folder = node as ICatalogFolder;
			if (folder != null)
				foreach (ICatalogNode subNode in folder.SubNodes)
					treeNode.Nodes.Add(TreeNodeOf(subNode));
			return treeNode;
		}

		public string ID { get { return "AppShell"; } }
		public string[] CommandLine { get { return _commandLine; } }
		public IntPtr WindowHandle { get { return Handle; } }
		public IMainMenu MainMenu { get { return _mainMenu; } }
		public ShellToolBar ToolBar { get { return _toolBar; } }
		public IStatusBar StatusBar { get { return _statusBar; } }
		public IMessageBoard LocalMessageBoard { get { return _localMessageBoard; } }
		public IMessageBoard BroadcastMessageBoard { get { return _broadcastMessageBoard; } }
		public GlobalDataStore GlobalDataStore { get { return _globalDataStore; } }
		public ImageManager ImageManager { get { return _imageManager; } }
		public ApplicationInfo ApplicationInfo { get { return _applicationInfo; } }
		public Catalog Catalog { get { return _catalog; } }
		public List<ITask> ActiveTaskRegistry { get { return _activeTasks; } }
	}

	/// <summary>A menu of the shell: its items are ShellMenuItems, found by id.</summary>
	internal static class ShellMenus
	{
		public static int IndexOf(Menu menu, string id)
		{
			for (int i = 0; i < menu.MenuItems.Count; i++)
				if (((ShellMenuItem)menu.MenuItems[i]).Id == id)
					return i;
			return -1;
		}

		public static ShellMenuItem Find(Menu menu, string id)
		{
			foreach (ShellMenuItem item in menu.MenuItems)
			{
				ShellMenuItem found = item.Id == id ? item : Find(item, id);
				if (found != null)
					return found;
			}
			return null;
		}
	}

	public class ShellMainMenu : MainMenu, IMainMenu
	{
		private readonly IMessageBoard _board;

		public ShellMainMenu(IMessageBoard board)
		{
			_board = board;
		}

		public IParentMenuItem CreateParentMenuItem(string text, string ownerId, string id)
		{
			return new ShellMenuItem(_board, text, null, id);
		}

		public IMenuItem CreateMenuItem(string text, string messageId, string ownerId, string id)
		{
			return new ShellMenuItem(_board, text, messageId, id);
		}

		public IMenuItem CreateSeparator(string ownerId)
		{
			return new ShellMenuItem(_board, "-", null, null);
		}

		public IMenuItem GetMenuItem(string id) { return ShellMenus.Find(this, id); }
		public int IndexOf(string id) { return ShellMenus.IndexOf(this, id); }
		public IMenuItem Item(int index) { return (IMenuItem)MenuItems[index]; }
		public void Append(IMenuItem item) { MenuItems.Add((MenuItem)item); }
	}

	/// <summary>A click sends the item's message; opening a menu sends its popup message with the menu attached.</summary>
	public class ShellMenuItem : MenuItem, IParentMenuItem
	{
		private readonly IMessageBoard _board;
		private readonly string _messageId;

		public ShellMenuItem(IMessageBoard board, string text, string messageId, string id) : base(text)
		{
			_board = board;
			_messageId = messageId;
			Id = id;
		}

		public string Id { get; private set; }
		public string PopupMessageId { get; set; }

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			if (_messageId != null)
				AppShellForm.Send(_board, _messageId, null);
		}

		protected override void OnPopup(EventArgs e)
		{
			base.OnPopup(e);
			if (PopupMessageId != null)
				AppShellForm.Send(_board, PopupMessageId, this);
		}

		public void Append(IMenuItem item) { MenuItems.Add((MenuItem)item); }
		public void insertAt(IMenuItem item, int index) { MenuItems.Add(index, (MenuItem)item); }
		public int IndexOf(string id) { return ShellMenus.IndexOf(this, id); }
		public IMenuItem Item(int index) { return (IMenuItem)MenuItems[index]; }
		public void RemoveAt(int index) { MenuItems.RemoveAt(index); }
		public bool Contains(string id) { return IndexOf(id) >= 0; }
	}

	public class ShellToolBarButton : ToolBarButton, IToolBarButton
	{
		public string Id { get; set; }
	}

	public class ShellToolBar : ToolBar
	{
		public ShellToolBar()
		{
			Appearance = ToolBarAppearance.Flat;
			TextAlign = ToolBarTextAlign.Right;
		}

		public void Add(string text, string id)
		{
			Buttons.Add(new ShellToolBarButton { Text = text, Id = id });
		}

		public int IndexOf(string id)
		{
			for (int i = 0; i < Buttons.Count; i++)
				if (((ShellToolBarButton)Buttons[i]).Id == id)
					return i;
			return -1;
		}

		public IToolBarButton Item(int index)
		{
			return (IToolBarButton)Buttons[index];
		}
	}

	public class ShellStatusBar : StatusBar, IStatusBar
	{
		private readonly ProgressBar _progress = new ProgressBar();
		private bool _shown = true;

		/// <summary>Shown as set, whether or not the window is on screen yet.</summary>
		bool IStatusBar.Visible
		{
			get { return _shown; }
			set { Visible = _shown = value; }
		}

		public ShellStatusBar()
		{
			_progress.Dock = DockStyle.Right;
			_progress.Width = 160;
			_progress.Visible = false;
			Controls.Add(_progress);
		}

		public void ShowProgress(string text, int minimum, int maximum, int value, int step)
		{
			Text = text;
			_progress.Minimum = minimum;
			_progress.Maximum = maximum;
			_progress.Value = value;
			_progress.Step = step;
			_progress.Visible = true;
		}

		public void IncrementProgress()
		{
			_progress.PerformStep();
			_progress.Visible = _progress.Value < _progress.Maximum;
		}
	}

	public class ImageManager
	{
		private readonly ImageList _images = new ImageList();

		public int AddIconToImageList(string name, IntPtr icon)
		{
			_images.Images.Add(name, Icon.FromHandle(icon));
			return _images.Images.IndexOfKey(name);
		}
	}

	public class CatalogFolder : ICatalogFolder
	{
		private readonly List<ICatalogNode> _subNodes = new List<ICatalogNode>();

		public string Text { get; set; }
		public List<ICatalogNode> SubNodes { get { return _subNodes; } }
	}

	public class CatalogTask : ICatalogTask
	{
		/// <summary>The name as the catalog writes it; Text is the name shown.</summary>
		public string Name { get; set; }
		public string Text { get; set; }
		public ITask Task { get; set; }
	}

	/// <summary>The task catalog, read from a file of Folder and Task elements (as CatalogWriter writes it).</summary>
	public class Catalog
	{
		private readonly List<ICatalogNode> _nodes = new List<ICatalogNode>();

		public List<ICatalogNode> CatalogNodes { get { return _nodes; } }

		public void Load(string file, IAppShell appshell)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			_nodes.Clear();
			foreach (XmlElement element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
				_nodes.Add(NodeOf(element, appshell));
		}

		private static ICatalogNode NodeOf(XmlElement element, IAppShell appshell)
		{
			string name = element.GetAttribute("name");
			if (element.Name == "Task")
				return new CatalogTask { Name = name, Text = name, Task = new SDIWindowTask(appshell, element.GetAttribute("id"), name, null, null) };
			CatalogFolder folder = new CatalogFolder { Text = name };
			foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
				folder.SubNodes.Add(NodeOf(child, appshell));
			return folder;
		}

		public IEnumerable<CatalogTask> Tasks()
		{
			Stack<ICatalogNode> nodes = new Stack<ICatalogNode>(_nodes);
			while (nodes.Count > 0)
			{
				ICatalogNode node = nodes.Pop();
				if (node is CatalogTask)
					yield return (CatalogTask)node;
				else
					foreach (ICatalogNode subNode in ((ICatalogFolder)node).SubNodes)
						nodes.Push(subNode);
			}
		}
	}

	/// <summary>A shell task window: its content window (an assembly of the product) can't be had, so it names it.</summary>
	public class SDIWindowTask : ITask
	{
		private readonly IAppShell _appshell;
		private readonly string _longName;
		private readonly string _content;

		public SDIWindowTask(IAppShell appshell, string id, string longName, string assembly, string type)
		{
			_appshell = appshell;
			ID = id;
			_longName = longName;
			_content = type == null ? longName : string.Format("{0} ({1})", type, assembly);
		}

		public string ID { get; private set; }

		public void Execute()
		{
			Form window = new Form();
			window.Text = _longName;
			Label content = new Label();
			content.Dock = DockStyle.Fill;
			content.TextAlign = ContentAlignment.MiddleCenter;
			content.Text = _content;
			window.Controls.Add(content);
			List<ITask> active = ((IActiveTaskRegistryProvider)_appshell).ActiveTaskRegistry;
			active.Add(this);
			window.FormClosed += delegate { active.Remove(this); };
			window.Show((IWin32Window)_appshell);
		}
	}
}

namespace Sage.Activation
{
	/// <summary>Creates shell tasks from &lt;TaskElement Type&gt;&lt;TaskInfo ID LongName Assembly Type/&gt;&lt;/TaskElement&gt;.</summary>
	public class TaskReferenceFactory
	{
		private Sage.UI.AppShell.IAppShell _appshell;

		public void Initialize(Sage.UI.AppShell.IAppShell appshell)
		{
			_appshell = appshell;
		}

		public ITask CreateTaskReference(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			if (doc.DocumentElement.GetAttribute("Type") != "Sage.UI.AppShell.SDIWindowTask")
				throw new NotSupportedException("Unknown task type " + doc.DocumentElement.GetAttribute("Type"));
			XmlElement info = (XmlElement)doc.DocumentElement.SelectSingleNode("TaskInfo");
			return new Sage.UI.AppShell.SDIWindowTask(_appshell, info.GetAttribute("ID"), info.GetAttribute("LongName"),
				info.GetAttribute("Assembly"), info.GetAttribute("Type"));
		}
	}
}

namespace Sage.UI.Help
{
	/// <summary>There is no viewer for .chm files here: the pages asked for go to the log and the status bar.</summary>
	public class HelpProvider
	{
		public void ShowHelpPageTOC(Control owner, string file)
		{
			ShowHelpPage(owner, file, null);
		}

		public void ShowHelpPage(Control owner, string file, string topic)
		{
			string shown = topic == null ? "Help: " + file : string.Format("Help: {0}::/{1}", file, topic);
			EventLogger.WriteMessage("Help", shown, MessageType.Information);
			Sage.UI.AppShell.IAppShell appshell = owner as Sage.UI.AppShell.IAppShell;
			if (appshell != null)
				appshell.StatusBar.Text = shown;
		}
	}
}
