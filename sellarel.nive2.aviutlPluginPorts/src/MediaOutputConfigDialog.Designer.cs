using System;
using System.Windows.Forms;
using System.Drawing;

using sellarel.aviutl.plugins;

namespace sellarel.nive2.aviutlPluginPorts
{
	public partial class MediaOutputConfigDialog : Form
	{
		OutputPlugin _plugin;
		/// <summary>
		/// The plugin handed in through Plugin. It stays its caller's: the dialog frees only the
		/// plugins it loads itself.
		/// </summary>
		OutputPlugin _callerPlugin;
		public OutputPlugin Plugin
		{
			get { return _plugin; }
			set
			{
				if(_plugin != value){
					if(_plugin != null){
						_plugin.Dispose();
					}
					_plugin = _callerPlugin = value;
				}
			}
		}

		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
            this.labelPlugin = new System.Windows.Forms.Label();
            this.labelDetail = new System.Windows.Forms.Label();
            this.buttonDetail = new System.Windows.Forms.Button();
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonPlugin = new System.Windows.Forms.Button();
            this.textPlugin = new System.Windows.Forms.TextBox();
            this.labelYuy2Scale = new System.Windows.Forms.Label();
            this.comboYuy2Scale = new System.Windows.Forms.ComboBox();
            this.labelYuy2UV = new System.Windows.Forms.Label();
            this.comboYuy2UV = new System.Windows.Forms.ComboBox();
            this.comboYuy2ColorMatrix = new System.Windows.Forms.ComboBox();
            this.labelYuy2ColorMatrix = new System.Windows.Forms.Label();
            this.SuspendLayout();
			// 
			// labelPlugin
			// 
			this.labelPlugin.AutoSize = true;
			this.labelPlugin.Location = new System.Drawing.Point(10, 10);
			this.labelPlugin.Name = "labelPlugin";
			this.labelPlugin.Size = new System.Drawing.Size(109, 12);
			this.labelPlugin.TabIndex = 4;
			this.labelPlugin.Text = "&1. 出力プラグイン選択";
			// 
			// labelDetail
			// 
			this.labelDetail.AutoSize = true;
			this.labelDetail.Location = new System.Drawing.Point(10, 58);
			this.labelDetail.Name = "labelDetail";
			this.labelDetail.Size = new System.Drawing.Size(164, 12);
			this.labelDetail.TabIndex = 10;
			this.labelDetail.Text = "&2. プラグイン詳細設定（オプション）";
			// 
			// buttonDetail
			// 
			this.buttonDetail.Enabled = false;
			this.buttonDetail.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.buttonDetail.Location = new System.Drawing.Point(12, 73);
			this.buttonDetail.Name = "buttonDetail";
			this.buttonDetail.Size = new System.Drawing.Size(160, 21);
			this.buttonDetail.TabIndex = 11;
			this.buttonDetail.Text = "詳細設定(&D)...";
			this.buttonDetail.UseVisualStyleBackColor = true;
			this.buttonDetail.Click += new System.EventHandler(this.buttonDetail_Click);
			// 
			// buttonOk
			// 
			this.buttonOk.Anchor = ((System.Windows.Forms.AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.buttonOk.Enabled = false;
			this.buttonOk.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.buttonOk.Location = new System.Drawing.Point(159, 186);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(103, 21);
			this.buttonOk.TabIndex = 18;
			this.buttonOk.Text = "OK(&O)";
			this.buttonOk.UseVisualStyleBackColor = true;
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.buttonCancel.Location = new System.Drawing.Point(268, 186);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(92, 21);
			this.buttonCancel.TabIndex = 19;
			this.buttonCancel.Text = "キャンセル(&C)";
			this.buttonCancel.UseVisualStyleBackColor = true;
			// 
			// buttonPlugin
			// 
			this.buttonPlugin.Anchor = ((System.Windows.Forms.AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
			this.buttonPlugin.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.buttonPlugin.Location = new System.Drawing.Point(298, 24);
			this.buttonPlugin.Name = "buttonPlugin";
			this.buttonPlugin.Size = new System.Drawing.Size(62, 21);
			this.buttonPlugin.TabIndex = 6;
			this.buttonPlugin.Text = "選択(&A)...";
			this.buttonPlugin.UseVisualStyleBackColor = true;
			this.buttonPlugin.Click += new System.EventHandler(this.buttonPlugin_Click);
			// 
			// textPlugin
			// 
			this.textPlugin.Anchor = ((System.Windows.Forms.AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Left) 
			            | AnchorStyles.Right))));
			this.textPlugin.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.textPlugin.Enabled = false;
			this.textPlugin.Location = new System.Drawing.Point(12, 25);
			this.textPlugin.Name = "textPlugin";
			this.textPlugin.ReadOnly = true;
			this.textPlugin.Size = new System.Drawing.Size(280, 19);
			this.textPlugin.TabIndex = 5;
			// 
			// labelYuy2Scale
			// 
			this.labelYuy2Scale.AutoSize = true;
			this.labelYuy2Scale.Location = new System.Drawing.Point(12, 105);
			this.labelYuy2Scale.Name = "labelYuy2Scale";
			this.labelYuy2Scale.Size = new System.Drawing.Size(88, 12);
			this.labelYuy2Scale.TabIndex = 12;
			this.labelYuy2Scale.Text = "YUY2スケール(&S):";
			// 
			// comboYuy2Scale
			// 
			this.comboYuy2Scale.Anchor = ((System.Windows.Forms.AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Left) 
			            | AnchorStyles.Right))));
			this.comboYuy2Scale.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboYuy2Scale.Enabled = false;
			this.comboYuy2Scale.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.comboYuy2Scale.FormattingEnabled = true;
			this.comboYuy2Scale.Items.AddRange(new object[] {
            "フルレンジ(Y,U,V=0～255)",
            "圧縮レンジ(Y=16～235; U,V=16～240)"});
			this.comboYuy2Scale.Location = new System.Drawing.Point(108, 102);
			this.comboYuy2Scale.Name = "comboYuy2Scale";
			this.comboYuy2Scale.Size = new System.Drawing.Size(252, 20);
			this.comboYuy2Scale.TabIndex = 13;
			// 
			// labelYuy2UV
			// 
			this.labelYuy2UV.AutoSize = true;
			this.labelYuy2UV.Location = new System.Drawing.Point(12, 157);
			this.labelYuy2UV.Name = "labelYuy2UV";
			this.labelYuy2UV.Size = new System.Drawing.Size(75, 12);
			this.labelYuy2UV.TabIndex = 16;
			this.labelYuy2UV.Text = "YUY2色差(&U):";
			// 
			// comboYuy2UV
			// 
			this.comboYuy2UV.Anchor = ((System.Windows.Forms.AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Left) 
			            | AnchorStyles.Right))));
			this.comboYuy2UV.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboYuy2UV.Enabled = false;
			this.comboYuy2UV.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.comboYuy2UV.FormattingEnabled = true;
			this.comboYuy2UV.Items.AddRange(new object[] {
            "左ピクセル採用(Left origin)",
            "右ピクセル採用(Right origin)",
            "平均値採用(Average)"});
			this.comboYuy2UV.Location = new System.Drawing.Point(108, 154);
			this.comboYuy2UV.Name = "comboYuy2UV";
			this.comboYuy2UV.Size = new System.Drawing.Size(252, 20);
			this.comboYuy2UV.TabIndex = 17;
			// 
			// comboYuy2ColorMatrix
			// 
			this.comboYuy2ColorMatrix.Anchor = ((System.Windows.Forms.AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Left) 
			            | AnchorStyles.Right))));
			this.comboYuy2ColorMatrix.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboYuy2ColorMatrix.Enabled = false;
			this.comboYuy2ColorMatrix.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.comboYuy2ColorMatrix.FormattingEnabled = true;
			this.comboYuy2ColorMatrix.Items.AddRange(new object[] {
            "自動(縦幅で判別)",
            "BT.601(SD画質向け)",
            "BT.709(HD画質向け)"});
			this.comboYuy2ColorMatrix.Location = new System.Drawing.Point(108, 128);
			this.comboYuy2ColorMatrix.Name = "comboYuy2ColorMatrix";
			this.comboYuy2ColorMatrix.Size = new System.Drawing.Size(252, 20);
			this.comboYuy2ColorMatrix.TabIndex = 15;
			// 
			// labelYuy2ColorMatrix
			// 
			this.labelYuy2ColorMatrix.AutoSize = true;
			this.labelYuy2ColorMatrix.Location = new System.Drawing.Point(12, 131);
			this.labelYuy2ColorMatrix.Name = "labelYuy2ColorMatrix";
			this.labelYuy2ColorMatrix.Size = new System.Drawing.Size(76, 12);
			this.labelYuy2ColorMatrix.TabIndex = 14;
			this.labelYuy2ColorMatrix.Text = "YUY2色域(&M):";
			// 
			// MediaOutputConfigDialog
			// 
			this.AcceptButton = this.buttonOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(372, 219);
			this.Controls.Add(this.comboYuy2ColorMatrix);
			this.Controls.Add(this.labelYuy2ColorMatrix);
			this.Controls.Add(this.comboYuy2UV);
			this.Controls.Add(this.labelYuy2UV);
			this.Controls.Add(this.comboYuy2Scale);
			this.Controls.Add(this.labelYuy2Scale);
			this.Controls.Add(this.buttonPlugin);
			this.Controls.Add(this.textPlugin);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.buttonDetail);
			this.Controls.Add(this.labelDetail);
			this.Controls.Add(this.labelPlugin);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.MinimumSize = new System.Drawing.Size(280, 256);
			this.Name = "MediaOutputConfigDialog";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "AviUtl出力プラグイン利用";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MediaOutputConfigDialog_FormClosing);
			this.Load += new System.EventHandler(this.MediaOutputDialog_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private System.Windows.Forms.Label labelPlugin;
		private System.Windows.Forms.Label labelDetail;
		private System.Windows.Forms.Button buttonDetail;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonPlugin;
		private System.Windows.Forms.TextBox textPlugin;
		private System.Windows.Forms.Label labelYuy2Scale;
		private System.Windows.Forms.ComboBox comboYuy2Scale;
		private System.Windows.Forms.Label labelYuy2UV;
		private System.Windows.Forms.ComboBox comboYuy2UV;
		private System.Windows.Forms.ComboBox comboYuy2ColorMatrix;
		private System.Windows.Forms.Label labelYuy2ColorMatrix;
	}
}
