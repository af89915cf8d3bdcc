/*
 * Builds its labels and OK button in code and fills them only in the Load handler, so nServerPos
 * must be set before the form is shown, and the labels keep the values of that moment.
 */
using System.Windows.Forms;

namespace OpcClient
{
	/// <summary>
	/// Shows the server name and write delay of the entry at nServerPos in opcBasic.arrOpcServer.
	/// </summary>
	public class opcServerViewWriteDelayForm : Form
	{
		public int nServerPos = 0;
		internal Label label_ServerName = new Label { Left = 8, Top = 12, Width = 264 };
		internal Label label_WriteDelay = new Label { Left = 8, Top = 40, Width = 264 };

		public opcServerViewWriteDelayForm()
		{
			Text = "Write Delay";
			ClientSize = new System.Drawing.Size(280, 104);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			// Its DialogResult closes the dialog, and as AcceptButton it lets Enter do the same.
			Button button_OK = new Button { Text = "OK", Left = 196, Top = 70, DialogResult = DialogResult.OK };
			AcceptButton = button_OK;
			Controls.AddRange(new Control[] { label_ServerName, label_WriteDelay, button_OK });
			Load += (s, e) =>
			{
				opcServerReadWriteClass aServerClass = (opcServerReadWriteClass)opcBasic.arrOpcServer[nServerPos];
				label_ServerName.Text = "Server Name: " + aServerClass.serverName;
				label_WriteDelay.Text = "Write Delay: " + aServerClass.writeDelay + " ms";
			};
		}
	}
}
