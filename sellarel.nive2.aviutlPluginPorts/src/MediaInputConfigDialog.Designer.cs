namespace sellarel.nive2.aviutlPluginPorts
{
    partial class MediaInputConfigDialog
    {
        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。
        /// </summary>
        private void InitializeComponent()
        {
            this.textMedia = new System.Windows.Forms.TextBox();
            this.labelMedia = new System.Windows.Forms.Label();
            this.labelPlugins = new System.Windows.Forms.Label();
            this.listPlugins = new System.Windows.Forms.ListBox();
            this.buttonUp = new System.Windows.Forms.Button();
            this.buttonDown = new System.Windows.Forms.Button();
            this.buttonAdd = new System.Windows.Forms.Button();
            this.buttonRemove = new System.Windows.Forms.Button();
            this.groupInfo = new System.Windows.Forms.GroupBox();
            this.textPluginPath = new System.Windows.Forms.TextBox();
            this.textPluginDesc = new System.Windows.Forms.TextBox();
            this.textPluginName = new System.Windows.Forms.TextBox();
            this.labelPluginPath = new System.Windows.Forms.Label();
            this.labelPluginDesc = new System.Windows.Forms.Label();
            this.labelPluginName = new System.Windows.Forms.Label();
            this.buttonConfig = new System.Windows.Forms.Button();
            this.labelDesc = new System.Windows.Forms.Label();
            this.labelOthers = new System.Windows.Forms.Label();
            this.checkNotShown = new System.Windows.Forms.CheckBox();
            this.labelNotShown = new System.Windows.Forms.Label();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOk = new System.Windows.Forms.Button();
            this.groupInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // textMedia
            // 
            this.textMedia.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textMedia.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textMedia.Location = new System.Drawing.Point(115, 9);
            this.textMedia.Name = "textMedia";
            this.textMedia.ReadOnly = true;
            this.textMedia.Size = new System.Drawing.Size(345, 19);
            this.textMedia.TabIndex = 1;
            // 
            // labelMedia
            // 
            this.labelMedia.AutoSize = true;
            this.labelMedia.Location = new System.Drawing.Point(10, 13);
            this.labelMedia.Name = "labelMedia";
            this.labelMedia.Size = new System.Drawing.Size(99, 12);
            this.labelMedia.TabIndex = 0;
            this.labelMedia.Text = "入力メディアファイル:";
            // 
            // labelPlugins
            // 
            this.labelPlugins.AutoSize = true;
            this.labelPlugins.Location = new System.Drawing.Point(10, 41);
            this.labelPlugins.Name = "labelPlugins";
            this.labelPlugins.Size = new System.Drawing.Size(133, 12);
            this.labelPlugins.TabIndex = 3;
            this.labelPlugins.Text = "&1. 入力プラグインリスト設定";
            // 
            // listPlugins
            // 
            this.listPlugins.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this.listPlugins.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.listPlugins.FormattingEnabled = true;
            this.listPlugins.IntegralHeight = false;
            this.listPlugins.ItemHeight = 12;
            this.listPlugins.Location = new System.Drawing.Point(12, 56);
            this.listPlugins.Name = "listPlugins";
            this.listPlugins.Size = new System.Drawing.Size(150, 194);
            this.listPlugins.TabIndex = 4;
            this.listPlugins.SelectedIndexChanged += new System.EventHandler(this.listPlugins_SelectedIndexChanged);
            // 
            // buttonUp
            // 
            this.buttonUp.Enabled = false;
            this.buttonUp.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonUp.Location = new System.Drawing.Point(168, 56);
            this.buttonUp.Name = "buttonUp";
            this.buttonUp.Size = new System.Drawing.Size(72, 21);
            this.buttonUp.TabIndex = 5;
            this.buttonUp.Text = "↑上へ(&T)";
            this.buttonUp.UseVisualStyleBackColor = true;
            this.buttonUp.Click += new System.EventHandler(this.buttonUp_Click);
            // 
            // buttonDown
            // 
            this.buttonDown.Enabled = false;
            this.buttonDown.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonDown.Location = new System.Drawing.Point(168, 83);
            this.buttonDown.Name = "buttonDown";
            this.buttonDown.Size = new System.Drawing.Size(72, 21);
            this.buttonDown.TabIndex = 6;
            this.buttonDown.Text = "↓下へ(&B)";
            this.buttonDown.UseVisualStyleBackColor = true;
            this.buttonDown.Click += new System.EventHandler(this.buttonDown_Click);
            // 
            // buttonAdd
            // 
            this.buttonAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonAdd.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonAdd.Location = new System.Drawing.Point(12, 256);
            this.buttonAdd.Name = "buttonAdd";
            this.buttonAdd.Size = new System.Drawing.Size(72, 21);
            this.buttonAdd.TabIndex = 8;
            this.buttonAdd.Text = "追加(&A)...";
            this.buttonAdd.UseVisualStyleBackColor = true;
            this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
            // 
            // buttonRemove
            // 
            this.buttonRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonRemove.Enabled = false;
            this.buttonRemove.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonRemove.Location = new System.Drawing.Point(90, 256);
            this.buttonRemove.Name = "buttonRemove";
            this.buttonRemove.Size = new System.Drawing.Size(72, 21);
            this.buttonRemove.TabIndex = 9;
            this.buttonRemove.Text = "削除(&R)";
            this.buttonRemove.UseVisualStyleBackColor = true;
            this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
            // 
            // groupInfo
            // 
            this.groupInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupInfo.Controls.Add(this.textPluginPath);
            this.groupInfo.Controls.Add(this.textPluginDesc);
            this.groupInfo.Controls.Add(this.textPluginName);
            this.groupInfo.Controls.Add(this.labelPluginPath);
            this.groupInfo.Controls.Add(this.labelPluginDesc);
            this.groupInfo.Controls.Add(this.labelPluginName);
            this.groupInfo.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.groupInfo.Location = new System.Drawing.Point(169, 151);
            this.groupInfo.Name = "groupInfo";
            this.groupInfo.Size = new System.Drawing.Size(291, 99);
            this.groupInfo.TabIndex = 11;
            this.groupInfo.TabStop = false;
            this.groupInfo.Text = "選択プラグイン情報";
            // 
            // textPluginPath
            // 
            this.textPluginPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textPluginPath.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textPluginPath.Location = new System.Drawing.Point(47, 70);
            this.textPluginPath.Name = "textPluginPath";
            this.textPluginPath.ReadOnly = true;
            this.textPluginPath.Size = new System.Drawing.Size(228, 12);
            this.textPluginPath.TabIndex = 17;
            this.textPluginPath.Text = "C:\\test\\test.aui";
            // 
            // textPluginDesc
            // 
            this.textPluginDesc.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textPluginDesc.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textPluginDesc.Location = new System.Drawing.Point(47, 47);
            this.textPluginDesc.Name = "textPluginDesc";
            this.textPluginDesc.ReadOnly = true;
            this.textPluginDesc.Size = new System.Drawing.Size(228, 12);
            this.textPluginDesc.TabIndex = 15;
            this.textPluginDesc.Text = "テストプラグインです。";
            // 
            // textPluginName
            // 
            this.textPluginName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textPluginName.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textPluginName.Location = new System.Drawing.Point(47, 24);
            this.textPluginName.Name = "textPluginName";
            this.textPluginName.ReadOnly = true;
            this.textPluginName.Size = new System.Drawing.Size(228, 12);
            this.textPluginName.TabIndex = 13;
            this.textPluginName.Text = "test.aui";
            // 
            // labelPluginPath
            // 
            this.labelPluginPath.AutoSize = true;
            this.labelPluginPath.Location = new System.Drawing.Point(15, 70);
            this.labelPluginPath.Name = "labelPluginPath";
            this.labelPluginPath.Size = new System.Drawing.Size(26, 12);
            this.labelPluginPath.TabIndex = 16;
            this.labelPluginPath.Text = "パス:";
            // 
            // labelPluginDesc
            // 
            this.labelPluginDesc.AutoSize = true;
            this.labelPluginDesc.Location = new System.Drawing.Point(10, 47);
            this.labelPluginDesc.Name = "labelPluginDesc";
            this.labelPluginDesc.Size = new System.Drawing.Size(31, 12);
            this.labelPluginDesc.TabIndex = 14;
            this.labelPluginDesc.Text = "説明:";
            // 
            // labelPluginName
            // 
            this.labelPluginName.AutoSize = true;
            this.labelPluginName.Location = new System.Drawing.Point(10, 24);
            this.labelPluginName.Name = "labelPluginName";
            this.labelPluginName.Size = new System.Drawing.Size(31, 12);
            this.labelPluginName.TabIndex = 12;
            this.labelPluginName.Text = "名称:";
            // 
            // buttonConfig
            // 
            this.buttonConfig.Enabled = false;
            this.buttonConfig.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonConfig.Location = new System.Drawing.Point(250, 56);
            this.buttonConfig.Name = "buttonConfig";
            this.buttonConfig.Size = new System.Drawing.Size(96, 21);
            this.buttonConfig.TabIndex = 7;
            this.buttonConfig.Text = "詳細設定(&D)...";
            this.buttonConfig.UseVisualStyleBackColor = true;
            this.buttonConfig.Click += new System.EventHandler(this.buttonConfig_Click);
            // 
            // labelDesc
            // 
            this.labelDesc.AutoSize = true;
            this.labelDesc.Location = new System.Drawing.Point(168, 116);
            this.labelDesc.Name = "labelDesc";
            this.labelDesc.Size = new System.Drawing.Size(219, 12);
            this.labelDesc.TabIndex = 10;
            this.labelDesc.Text = "※リストの上から順に入力処理を試行します。";
            // 
            // labelOthers
            // 
            this.labelOthers.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelOthers.AutoSize = true;
            this.labelOthers.Location = new System.Drawing.Point(10, 288);
            this.labelOthers.Name = "labelOthers";
            this.labelOthers.Size = new System.Drawing.Size(82, 12);
            this.labelOthers.TabIndex = 18;
            this.labelOthers.Text = "&2. その他の設定";
            // 
            // checkNotShown
            // 
            this.checkNotShown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkNotShown.AutoSize = true;
            this.checkNotShown.Checked = true;
            this.checkNotShown.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkNotShown.Enabled = false;
            this.checkNotShown.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.checkNotShown.Location = new System.Drawing.Point(12, 303);
            this.checkNotShown.Name = "checkNotShown";
            this.checkNotShown.Size = new System.Drawing.Size(229, 16);
            this.checkNotShown.TabIndex = 19;
            this.checkNotShown.Text = "このダイアログボックスを今後表示しない。(&N)";
            this.checkNotShown.UseVisualStyleBackColor = true;
            this.checkNotShown.CheckedChanged += new System.EventHandler(this.checkNotShown_CheckedChanged);
            // 
            // labelNotShown
            // 
            this.labelNotShown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelNotShown.AutoSize = true;
            this.labelNotShown.Enabled = false;
            this.labelNotShown.Location = new System.Drawing.Point(32, 322);
            this.labelNotShown.Name = "labelNotShown";
            this.labelNotShown.Size = new System.Drawing.Size(374, 24);
            this.labelNotShown.TabIndex = 20;
            this.labelNotShown.Text = "※再度表示したくなった場合、NiVE2のインストール先フォルダに作成される\r\n※sellarel.nive2.aviutlPluginPorts.MediaInput.NODIALOG を削除してください。";
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonCancel.Location = new System.Drawing.Point(368, 363);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(92, 21);
            this.buttonCancel.TabIndex = 22;
            this.buttonCancel.Text = "キャンセル(&C)";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonOk
            // 
            this.buttonOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOk.Enabled = false;
            this.buttonOk.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonOk.Location = new System.Drawing.Point(259, 363);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(103, 21);
            this.buttonOk.TabIndex = 21;
            this.buttonOk.Text = "入力開始(&I)";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // MediaInputConfigDialog
            // 
            this.AcceptButton = this.buttonOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(472, 396);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.labelNotShown);
            this.Controls.Add(this.checkNotShown);
            this.Controls.Add(this.labelOthers);
            this.Controls.Add(this.labelDesc);
            this.Controls.Add(this.buttonConfig);
            this.Controls.Add(this.groupInfo);
            this.Controls.Add(this.buttonRemove);
            this.Controls.Add(this.buttonAdd);
            this.Controls.Add(this.buttonDown);
            this.Controls.Add(this.buttonUp);
            this.Controls.Add(this.listPlugins);
            this.Controls.Add(this.labelPlugins);
            this.Controls.Add(this.textMedia);
            this.Controls.Add(this.labelMedia);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MinimumSize = new System.Drawing.Size(420, 420);
            this.Name = "MediaInputConfigDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "AviUtl入力プラグイン利用";
            this.Load += new System.EventHandler(this.MediaInputConfigDialog_Load);
            this.groupInfo.ResumeLayout(false);
            this.groupInfo.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox textMedia;
        private System.Windows.Forms.Label labelMedia;
        private System.Windows.Forms.Label labelPlugins;
        private System.Windows.Forms.ListBox listPlugins;
        private System.Windows.Forms.Button buttonUp;
        private System.Windows.Forms.Button buttonDown;
        private System.Windows.Forms.Button buttonAdd;
        private System.Windows.Forms.Button buttonRemove;
        private System.Windows.Forms.GroupBox groupInfo;
        private System.Windows.Forms.TextBox textPluginName;
        private System.Windows.Forms.Label labelPluginPath;
        private System.Windows.Forms.Label labelPluginDesc;
        private System.Windows.Forms.Label labelPluginName;
        private System.Windows.Forms.TextBox textPluginDesc;
        private System.Windows.Forms.TextBox textPluginPath;
        private System.Windows.Forms.Button buttonConfig;
        private System.Windows.Forms.Label labelDesc;
        private System.Windows.Forms.Label labelOthers;
        private System.Windows.Forms.CheckBox checkNotShown;
        private System.Windows.Forms.Label labelNotShown;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonOk;
    }
}
