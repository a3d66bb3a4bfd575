// Stand-in for the Sage common dialogs (Sage.UI.CommonDialogs): the About box data and the About box.
using System.Text;
using System.Windows.Forms;

namespace Sage.UI.CommonDialogs
{
	public class TSApplicationData
	{
		public string ProductName { get; set; }
		public string ProductVersion { get; set; }
		public string CDVersion { get; set; }
		public string SuiteVersion { get; set; }
		public string CopyrightYears { get; set; }
		public string CurrentDataFolder { get; set; }
		public bool UseDesktopBranding { get; set; }
		public string ClientNumber { get; set; }
		public string ActivationCode { get; set; }
		public string RegistrationName { get; set; }
		public int UseCount { get; set; }
		public string LicenseRTFPath { get; set; }
		public string DataFolderType { get; set; }
		public string SystemFolder { get; set; }
		public string ApplicationDataFolder { get; set; }
		public string SystemMode { get; set; }
		public bool CypressCopyright { get; private set; }

		public void ShowCypressCopyright(bool show)
		{
			CypressCopyright = show;
		}
	}

	/// <summary>Shows every field of the application data.</summary>
	public class AboutBox : Form
	{
		public AboutBox(TSApplicationData data)
		{
			Text = "About " + data.ProductName;
			ClientSize = new System.Drawing.Size(520, 380);
			StringBuilder fields = new StringBuilder();
			foreach (System.Reflection.PropertyInfo property in typeof(TSApplicationData).GetProperties())
				fields.AppendFormat("{0}: {1}\r\n", property.Name, property.GetValue(data, null));
			TextBox text = new TextBox();
			text.Name = "Fields";
			text.Multiline = true;
			text.ReadOnly = true;
			text.Dock = DockStyle.Fill;
			text.Text = fields.ToString();
			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.Dock = DockStyle.Bottom;
			Controls.Add(text);
			Controls.Add(ok);
			AcceptButton = ok;
		}
	}
}
