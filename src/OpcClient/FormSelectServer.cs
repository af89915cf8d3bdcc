using System;
using System.Windows.Forms;
using Opc.Ua;

namespace OpcClient
{
	/// <summary>
	/// Lists the OPC UA servers that answer at the discovery URL of the settings; OK takes the
	/// selected server's URL into m_sServer.
	/// </summary>
	public class FormSelectServer : Form
	{
		public string m_sServer = "";
		internal ListBox listBox_Servers = new ListBox { Left = 8, Top = 8, Width = 304, Height = 120 };
		internal Button button_OK = new Button { Text = "OK", Left = 152, Top = 136, DialogResult = DialogResult.OK };
		Button button_Cancel = new Button { Text = "Cancel", Left = 236, Top = 136, DialogResult = DialogResult.Cancel };

		public FormSelectServer()
		{
			Text = "Select Server";
			ClientSize = new System.Drawing.Size(320, 168);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			AcceptButton = button_OK;
			CancelButton = button_Cancel;
			Controls.AddRange(new Control[] { listBox_Servers, button_OK, button_Cancel });
			button_OK.Click += (s, e) => m_sServer = listBox_Servers.SelectedItem as string ?? "";
			try
			{
				foreach (ApplicationDescription server in InitOpcProvider.FindServers())
					listBox_Servers.Items.AddRange(server.DiscoveryUrls.ToArray());
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}
	}
}
