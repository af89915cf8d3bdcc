/*
 * Runs a modal dialog where the user enters a server name and an optional access name to add or
 * edit an entry in opcBasic.arrOpcServer. The caller sets bModify and nServerPos before showing it
 * and reads the public text boxes afterwards. Register and the Enter key both run the same
 * validation. The dialog closes with DialogResult.OK only when the server name is non-empty and
 * neither name matches another entry.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace OpcClient
{
	public class opcServerReadRegisterForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button button_Cancel;
		private System.Windows.Forms.Button button_Register;
		public System.Windows.Forms.TextBox textBox_ServerName;
		public bool bAdd;
		/// <summary>
		/// When true, the dialog edits the entry at nServerPos. It also sets the button caption at
		/// load and lets that entry keep its own names in the duplicate checks.
		/// </summary>
		public bool bModify;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		public System.Windows.Forms.TextBox textBox_accessName;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button button_serverNameBrowser;
		private System.Windows.Forms.Button button_ViewWriteDelay;
		/// <summary>
		/// Index into opcBasic.arrOpcServer of the entry being edited. It is also handed to the
		/// write-delay view.
		/// </summary>
		public int nServerPos = 0;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public opcServerReadRegisterForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(opcServerReadRegisterForm));
			this.textBox_ServerName = new System.Windows.Forms.TextBox();
			this.button_Cancel = new System.Windows.Forms.Button();
			this.button_Register = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.textBox_accessName = new System.Windows.Forms.TextBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.button_serverNameBrowser = new System.Windows.Forms.Button();
			this.button_ViewWriteDelay = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// textBox_ServerName
			// 
			resources.ApplyResources(this.textBox_ServerName, "textBox_ServerName");
			this.textBox_ServerName.Name = "textBox_ServerName";
			// 
			// button_Cancel
			// 
			this.button_Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			resources.ApplyResources(this.button_Cancel, "button_Cancel");
			this.button_Cancel.Name = "button_Cancel";
			// 
			// button_Register
			// 
			resources.ApplyResources(this.button_Register, "button_Register");
			this.button_Register.Name = "button_Register";
			this.button_Register.Click += new System.EventHandler(this.button_Register_Click);
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			// 
			// textBox_accessName
			// 
			resources.ApplyResources(this.textBox_accessName, "textBox_accessName");
			this.textBox_accessName.Name = "textBox_accessName";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.button_serverNameBrowser);
			this.groupBox1.Controls.Add(this.textBox_ServerName);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.textBox_accessName);
			this.groupBox1.Controls.Add(this.label1);
			resources.ApplyResources(this.groupBox1, "groupBox1");
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.TabStop = false;
			// 
			// button_serverNameBrowser
			// 
			resources.ApplyResources(this.button_serverNameBrowser, "button_serverNameBrowser");
			this.button_serverNameBrowser.Name = "button_serverNameBrowser";
			this.button_serverNameBrowser.Click += new System.EventHandler(this.button_serverNameBrowser_Click);
			// 
			// button_ViewWriteDelay
			// 
			resources.ApplyResources(this.button_ViewWriteDelay, "button_ViewWriteDelay");
			this.button_ViewWriteDelay.Name = "button_ViewWriteDelay";
			this.button_ViewWriteDelay.Click += new System.EventHandler(this.button_ViewWriteDelay_Click);
			// 
			// opcServerReadRegisterForm
			// 
			this.AcceptButton = this.button_Register;
			resources.ApplyResources(this, "$this");
			this.CancelButton = this.button_Cancel;
			this.Controls.Add(this.button_ViewWriteDelay);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.button_Register);
			this.Controls.Add(this.button_Cancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "opcServerReadRegisterForm";
			this.ShowInTaskbar = false;
			this.Load += new System.EventHandler(this.opcServerReadRegisterForm_Load);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.opcServerReadRegisterForm_KeyDown);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The checks run in order (empty name, duplicate server name, duplicate access name). The
		/// first failure shows a message and leaves the dialog open with its input intact.
		/// </summary>
		private void registerModifyServerName()
		{
			if(textBox_ServerName.Text.Length < 1)
			{
				if(NetTools.Tools.IsLangKorean())
					MessageBox.Show("서버이름을 입력해 주세요.", "이름없음.");
				else if(NetTools.Tools.IsLangChinese())
					MessageBox.Show("请输入服务器名。","输入错误");
				else
					MessageBox.Show("Please Input Correct Server Name.");

				return;
			}

			if(checkEqualServerName())
			{
				if(NetTools.Tools.IsLangKorean())
					MessageBox.Show("동일한 서버이름이 존재합니다. 다른이름을 입력해 주세요.");
				else
					MessageBox.Show("Equal Server Name Exist. Please Input Another Name.");
				return;
			}

			if(checkEqualAccessName())
			{
				if(NetTools.Tools.IsLangKorean())
					MessageBox.Show("동일한 엑세스 이름이 존재합니다. 다른이름을 입력해 주세요.");
				else
					MessageBox.Show("Equal Access Name Exist. Please Input Another Name.");
				return;
			}

			// Setting OK before Close is what tells the caller to read the text boxes.
			DialogResult = DialogResult.OK;
			Close();
		}

		private void button_Register_Click(object sender, System.EventArgs e)
		{
			registerModifyServerName();
		}

		/// <summary>
		/// Uses a case-sensitive exact match. Example: with entries "A" and "B" and nServerPos 1 in
		/// modify mode, text "B" matches only index 1, which is skipped, so the result is false.
		/// Text "A" matches index 0, so the result is true.
		/// </summary>
		private bool checkEqualServerName()
		{
			opcServerReadWriteClass aServerClass;

			for(int ii = 0; ii<opcBasic.arrOpcServer.Count; ii++)
			{
				aServerClass = (opcServerReadWriteClass)opcBasic.arrOpcServer[ii];
				if(aServerClass.serverName == textBox_ServerName.Text)
				{
					if(bModify)
					{
						if(ii == nServerPos)
							continue;
						else
							return true;
					}
					else
						return true;
				}
			}

			return false;
		}


		private bool checkEqualAccessName()
		{
			opcServerReadWriteClass aServerClass;

			// Only Check When User Input Acess Name..
			if(textBox_accessName.Text.Length < 1)
				return false;

			for(int ii = 0; ii<opcBasic.arrOpcServer.Count; ii++)
			{
				aServerClass = (opcServerReadWriteClass)opcBasic.arrOpcServer[ii];
				if(aServerClass.accessName == textBox_accessName.Text)
				{
					if(bModify)
					{
						if(ii == nServerPos)
							continue;
						else
							return true;
					}
					else
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The caption depends on bModify, so bModify must be set before the form is shown.
		/// </summary>
		private void opcServerReadRegisterForm_Load(object sender, System.EventArgs e)
		{
			if(bModify)
			{
				if(NetTools.Tools.IsLangKorean())
					this.button_Register.Text = "수정" ;
				else if(NetTools.Tools.IsLangJapanese())
					this.button_Register.Text = "修正" ;
				else if(NetTools.Tools.IsLangChinese())
					this.button_Register.Text = "修改" ;
				else
					this.button_Register.Text = "Modify" ;
			}
			else
			{
				if(NetTools.Tools.IsLangKorean())
					this.button_Register.Text = "등록" ;
				else if(NetTools.Tools.IsLangJapanese())
					this.button_Register.Text = "登録" ;
				else if(NetTools.Tools.IsLangChinese())
					this.button_Register.Text = "登记" ;
				else
					this.button_Register.Text = "Register" ;
			}
		}

		private void button_serverNameBrowser_Click(object sender, System.EventArgs e)
		{
			FormSelectServer aSelect = new FormSelectServer();
			aSelect.ShowDialog();
			// The server name is replaced only when the selection dialog returns OK.
			if(aSelect.DialogResult == DialogResult.OK)
			{
				this.textBox_ServerName.Text = aSelect.m_sServer;
			}
			aSelect.Dispose();
		}

		private void opcServerReadRegisterForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Enter triggers the same validation as the Register button.
			if(e.KeyCode == Keys.Return)
				registerModifyServerName();		
		}

		private void button_ViewWriteDelay_Click(object sender, System.EventArgs e)
		{
			opcServerViewWriteDelayForm aView = new opcServerViewWriteDelayForm();
			// Passes the index so the view shows the delays of the entry being edited.
			aView.nServerPos = this.nServerPos;
			aView.ShowDialog();		
			aView.Dispose();
		}
	}
}
