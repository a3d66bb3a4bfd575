// Stand-in for Timberline enterprise messaging (a Timberline server): the company data folders of
// the install, the last company used (AppData/LastCompany.txt), the custom descriptions of each
// company's Company.xml, and the Select Company and New Company dialogs (a new company takes the
// install's default custom descriptions from System/NewCompany.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Interop.tsDataFolder;
using Sage.Configuration;
using Sage.Xml;

namespace Sage.Messaging
{
	public static class EnterpriseMessageIds
	{
		public const string DATAFOLDER_ISVALID = "DATAFOLDER_ISVALID";
		public const string DATAFOLDER_USELAST = "DATAFOLDER_USELAST";
		public const string DATAFOLDER_GETLAST = "DATAFOLDER_GETLAST";
		public const string DATAFOLDER_SETLAST = "DATAFOLDER_SETLAST";
		public const string DATAFOLDER_COMPANYNAME = "DATAFOLDER_COMPANYNAME";
		public const string DATAFOLDER_TYPE = "DATAFOLDER_TYPE";
		public const string SELECT_DATAFOLDER_DLG = "SELECT_DATAFOLDER_DLG";
		public const string CREATE_DATAFOLDER_DLG = "CREATE_DATAFOLDER_DLG";
		public const string CUSTOM_DESC_TRANSLATE = "CUSTOM_DESC_TRANSLATE";
		public const string CUSTOM_DESC_RESET = "CUSTOM_DESC_RESET";
	}

	/// <summary>The answer of the enterprise board: ReturnValue and the dialog Result.</summary>
	public class EnterpriseMessageResponse
	{
		private readonly MessageResponseCollection _responses;

		public EnterpriseMessageResponse(string xml)
		{
			_responses = new MessageResponseCollection(xml);
		}

		public string ReturnValue
		{
			get { return _responses.ReturnValue("ReturnValue"); }
		}

		public DialogResult Result
		{
			get
			{
				string result = _responses.ReturnValue("Result");
				return result == null ? DialogResult.None : (DialogResult)Enum.Parse(typeof(DialogResult), result);
			}
		}

		public void ThrowExceptionIfErrorExists()
		{
			_responses.ThrowExceptionIfErrorExists();
		}
	}

	public class EnterpriseMessageBoard : MessageBoard, IMessageTargetWithReturn
	{
		public const string DIALOG_TITLE = "DialogTitle";

		private static readonly Dictionary<string, string> CustomDescriptions = new Dictionary<string, string>();

		public EnterpriseMessageBoard()
		{
			foreach (System.Reflection.FieldInfo id in typeof(EnterpriseMessageIds).GetFields())
				TargetCache.AddRunningTarget((string)id.GetValue(null), this);
		}

		private static string LastCompanyFile
		{
			get { return Path.Combine(Paths.Accounting.ApplicationDataFolder, "LastCompany.txt"); }
		}

		/// <summary>LastCompany.txt: the folder, then whether to open it at start.</summary>
		private static string[] LastCompany()
		{
			return File.Exists(LastCompanyFile) ? File.ReadAllLines(LastCompanyFile) : new string[] { "", "false" };
		}

		public string ReceiveMessage(string xmlTypeDescriptor, object argument)
		{
			MessageTypeDescriptorReader reader = new MessageTypeDescriptorReader(xmlTypeDescriptor);
			Dictionary<string, string> props = new Dictionary<string, string>();
			IMessageTypeDescriptorIterator properties = reader.Select("//Property");
			while (properties.MoveNext())
				props[properties.GetAttribute("Name")] = properties.GetAttribute("Value");

			DataFolderClass dataFolder = new DataFolderClass();
			string returnValue = null;
			DialogResult result = DialogResult.None;
			switch (reader.MessageId)
			{
				case EnterpriseMessageIds.DATAFOLDER_ISVALID:
					returnValue = (!string.IsNullOrEmpty(props["Folder"]) && dataFolder.ValidDataFolder(props["Folder"])) ? "true" : "false";
					break;
				case EnterpriseMessageIds.DATAFOLDER_USELAST:
					returnValue = LastCompany()[1];
					break;
				case EnterpriseMessageIds.DATAFOLDER_GETLAST:
					returnValue = XmlStringEscape.Escape(LastCompany()[0]);
					break;
				case EnterpriseMessageIds.DATAFOLDER_SETLAST:
					DataFolderClass.Load(props["Folder"]);
					Directory.CreateDirectory(Paths.Accounting.ApplicationDataFolder);
					File.WriteAllLines(LastCompanyFile, new string[] { props["Folder"], "true" });
					break;
				case EnterpriseMessageIds.DATAFOLDER_COMPANYNAME:
					returnValue = XmlStringEscape.Escape(dataFolder.GetCompanyName(props["Folder"]));
					break;
				case EnterpriseMessageIds.DATAFOLDER_TYPE:
					string name, description;
					DataFolderType type;
					dataFolder.GetDataFolderInformation((string)argument, out name, out description, out type);
					returnValue = type.ToString();
					break;
				case EnterpriseMessageIds.SELECT_DATAFOLDER_DLG:
				case EnterpriseMessageIds.CREATE_DATAFOLDER_DLG:
					bool create = reader.MessageId == EnterpriseMessageIds.CREATE_DATAFOLDER_DLG;
					string title;
					if (!props.TryGetValue(DIALOG_TITLE, out title))
						title = create ? "New Company" : "Select Company";
					using (CompanyDialog dialog = new CompanyDialog(title, create, LastCompany()[0]))
					{
						result = dialog.ShowDialog(argument is IntPtr ? Control.FromHandle((IntPtr)argument) : null);
						if (result == DialogResult.OK)
							returnValue = XmlStringEscape.Escape(dialog.Folder);
					}
					break;
				case EnterpriseMessageIds.CUSTOM_DESC_TRANSLATE:
					returnValue = CustomDescription(props["Folder"], props["Field"], props["Section"]);
					break;
				case EnterpriseMessageIds.CUSTOM_DESC_RESET:
					lock (CustomDescriptions) CustomDescriptions.Clear();
					break;
			}

			SuccessResponse response = new SuccessResponse();
			response.ReturnParams.Add(new ReturnParam("ReturnValue", returnValue, "string"));
			response.ReturnParams.Add(new ReturnParam("Result", result.ToString(), "DialogResult"));
			return response.Xml;
		}

		/// <summary>The company's &lt;CustomDescription Field Section Text&gt;, kept until CUSTOM_DESC_RESET.</summary>
		private static string CustomDescription(string folder, string field, string section)
		{
			string key = folder + "|" + field + "|" + section;
			lock (CustomDescriptions)
			{
				string text;
				if (!CustomDescriptions.TryGetValue(key, out text))
				{
					System.Xml.XmlElement description = (System.Xml.XmlElement)DataFolderClass.Load(folder).SelectSingleNode(
						"CustomDescription[@Field='" + field + "' and @Section='" + section + "']");
					text = description == null ? string.Empty : description.GetAttribute("Text");
					CustomDescriptions[key] = text;
				}
				return text;
			}
		}

		/// <summary>Select Company (a folder) or New Company (a folder and a name: the company is created in setup mode).</summary>
		private class CompanyDialog : Form
		{
			private readonly TextBox _folder = new TextBox();
			private readonly TextBox _name = new TextBox();
			private readonly bool _create;

			public CompanyDialog(string title, bool create, string lastFolder)
			{
				_create = create;
				Text = title;
				ClientSize = new System.Drawing.Size(420, create ? 190 : 230);
				FormBorderStyle = FormBorderStyle.FixedDialog;
				StartPosition = FormStartPosition.CenterParent;
				AddRow("Company folder:", _folder, 10);
				_folder.Text = create ? string.Empty : lastFolder;
				if (create)
				{
					AddRow("Company name:", _name, 60);
				}
				else
				{
					ListBox companies = new ListBox();
					companies.SetBounds(10, 60, 400, 110);
					foreach (string folder in Directory.GetDirectories(PathRegistrar.GetRegisteredPath("CommonDesktopFolder")))
						if (new DataFolderClass().ValidDataFolder(folder))
							companies.Items.Add(folder);
					companies.SelectedIndexChanged += delegate { _folder.Text = (string)companies.SelectedItem; };
					Controls.Add(companies);
				}
				Button ok = new Button();
				ok.Text = "OK";
				ok.Name = "OK";
				ok.SetBounds(250, ClientSize.Height - 35, 75, 25);
				ok.Click += OnOK;
				Button cancel = new Button();
				cancel.Text = "Cancel";
				cancel.Name = "Cancel";
				cancel.DialogResult = DialogResult.Cancel;
				cancel.SetBounds(335, ClientSize.Height - 35, 75, 25);
				Controls.Add(ok);
				Controls.Add(cancel);
				AcceptButton = ok;
				CancelButton = cancel;
			}

			public string Folder
			{
				get { return _folder.Text; }
			}

			private void AddRow(string caption, TextBox box, int top)
			{
				Label label = new Label();
				label.Text = caption;
				label.SetBounds(10, top, 400, 18);
				box.Name = caption;
				box.SetBounds(10, top + 20, 400, 22);
				Controls.Add(label);
				Controls.Add(box);
			}

			private void OnOK(object sender, EventArgs e)
			{
				if (_create)
				{
					string refusal = _folder.Text.Trim().Length == 0 ? "Enter the company folder."
						: _name.Text.Trim().Length == 0 ? "Enter the company name."
						: new DataFolderClass().ValidDataFolder(_folder.Text) ? "This folder already holds a company: " + _folder.Text
						: null;
					if (refusal == null)
						refusal = CreateCompany();
					if (refusal != null)
					{
						MessageBox.Show(this, refusal, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						return;
					}
				}
				DialogResult = DialogResult.OK;
			}

			/// <summary>Company.xml in setup mode, with the install's default custom descriptions; null, or why it could not be made.</summary>
			private string CreateCompany()
			{
				try
				{
					Directory.CreateDirectory(_folder.Text);
					System.Xml.XmlDocument company = new System.Xml.XmlDocument();
					company.Load(Path.Combine(Paths.Accounting.SystemFolder, "NewCompany.xml"));
					System.Xml.XmlElement root = company.DocumentElement;
					root.SetAttribute("Name", _name.Text);
					root.SetAttribute("Description", _name.Text);
					root.SetAttribute("Type", DataFolderType.Production.ToString());
					root.SetAttribute("SetupMode", "true");
					company.Save(Path.Combine(_folder.Text, DataFolderClass.CompanyFile));
					return null;
				}
				catch (Exception error)
				{
					return error.Message;
				}
			}
		}
	}
}
