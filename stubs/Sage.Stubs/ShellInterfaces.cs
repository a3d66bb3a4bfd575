// Stand-in for the Sage Timberline Office desktop shell (AppShell): the types that an application
// driver sees. The shell itself is AppShellForm.
using System;
using System.Collections.Generic;
using Sage.Activation;
using Sage.Messaging;

namespace Sage.UI.AppShell
{
	public interface IPluginComponent
	{
		string Name { get; }
		string Xml { get; }
		void InitializeFromXml(string xml);
	}

	public interface IAppDriver
	{
		bool Initialize(IAppShell appshell);
		bool CanClose();
		void Close();
	}

	public class LoadCanceledException : Exception
	{
		public LoadCanceledException() : base("The application load was canceled.") { }
		public LoadCanceledException(string message) : base(message) { }
		public LoadCanceledException(string message, Exception inner) : base(message, inner) { }
	}

	public class TitleUpdateEventArgs : EventArgs
	{
		public string NewWindowTitle { get; set; }
	}

	public delegate void WindowTitleUpdateHandler(object sender, TitleUpdateEventArgs args);

	public interface IMenuItem
	{
		bool Visible { get; set; }
		bool Enabled { get; set; }
	}

	public interface IParentMenuItem : IMenuItem
	{
		void Append(IMenuItem item);
		void insertAt(IMenuItem item, int index);
		int IndexOf(string id);
		IMenuItem Item(int index);
		void RemoveAt(int index);
		bool Contains(string id);
		string PopupMessageId { get; set; }
	}

	public interface IMenuElementFactory
	{
		IParentMenuItem CreateParentMenuItem(string text, string ownerId, string id);
		IMenuItem CreateMenuItem(string text, string messageId, string ownerId, string id);
		IMenuItem CreateSeparator(string ownerId);
	}

	public interface IMainMenu : IMenuElementFactory
	{
		IMenuItem GetMenuItem(string id);
		int IndexOf(string id);
		IMenuItem Item(int index);
		void Append(IMenuItem item);
	}

	public interface IToolBarButton
	{
		bool Visible { get; set; }
		bool Enabled { get; set; }
	}

	public interface IStatusBar
	{
		bool Visible { get; set; }
		string Text { get; set; }
		void ShowProgress(string text, int minimum, int maximum, int value, int step);
		void IncrementProgress();
	}

	public interface ICatalogNode
	{
		string Text { get; }
	}

	public interface ICatalogFolder : ICatalogNode
	{
		List<ICatalogNode> SubNodes { get; }
	}

	public interface ICatalogTask : ICatalogNode
	{
		ITask Task { get; }
	}

	public interface IActiveTaskRegistryProvider
	{
		List<ITask> ActiveTaskRegistry { get; }
	}

	public interface IAppShell
	{
		string ID { get; }
		string[] CommandLine { get; }
		IntPtr WindowHandle { get; }
		IMainMenu MainMenu { get; }
		ShellToolBar ToolBar { get; }
		IStatusBar StatusBar { get; }
		IMessageBoard LocalMessageBoard { get; }
		IMessageBoard BroadcastMessageBoard { get; }
		GlobalDataStore GlobalDataStore { get; }
		ImageManager ImageManager { get; }
		ApplicationInfo ApplicationInfo { get; }
		Catalog Catalog { get; }
		event WindowTitleUpdateHandler BeforeWindowTitleUpdate;
	}

	public static class tsAppShellMessages
	{
		public const string RELOAD_CATALOG = "RELOAD_CATALOG";
		public const string REFRESH_WINDOW_TITLE = "REFRESH_WINDOW_TITLE";
		public const string REFRESH_CATALOG_TASK_NAMES = "REFRESH_CATALOG_TASK_NAMES";
		public const string REFRESH_TASK_TEXT = "REFRESH_TASK_TEXT";
		public const string REFRESH_XPTASKITEM_TEXT = "REFRESH_XPTASKITEM_TEXT";
		public const string EXECUTE_TASK_FROM_PROVIDER = "EXECUTE_TASK_FROM_PROVIDER";
		public const string APP_LOAD_COMPLETE = "APP_LOAD_COMPLETE";
	}

	/// <summary>Data that the shell's components share, by key.</summary>
	public class GlobalDataStore
	{
		private readonly Dictionary<string, object> _data = new Dictionary<string, object>();

		public bool Contains(string key) { return _data.ContainsKey(key); }
		public void AddData(string key, object value) { _data.Add(key, value); }
		public void UpdateData(string key, object value) { _data[key] = value; }
		public object GetData(string key) { object value; _data.TryGetValue(key, out value); return value; }
	}

	public class ApplicationInfo
	{
		private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

		public ApplicationInfo(string name)
		{
			_properties["Name"] = name;
		}

		public object GetPropertyValue(string name)
		{
			return _properties[name];
		}
	}
}

namespace Sage.Activation
{
	public interface ITask
	{
		string ID { get; }
		void Execute();
	}
}
