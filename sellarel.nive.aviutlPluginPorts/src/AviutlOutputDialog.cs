/*
 * Shows a progress dialog while an AviUtl output plugin runs on a worker thread, and lets the user
 * abort it. On load the dialog subscribes to the output info's progress and preview events,
 * switches the process current directory to the plugin's folder, and starts the thread; only then
 * is the close button enabled. Callbacks coming from the worker reach the controls through helpers
 * that re-invoke themselves on the UI thread. Closing while the thread is alive asks for
 * confirmation, then aborts and waits. Any close that goes through saves the preview setting and
 * restores the directory.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using sellarel.aviutl.plugins;
using System.IO;

namespace sellarel.nive.aviutlPluginPorts
{
    /// <summary>
    /// AviUtl出力プラグイン進捗ダイアログ。
    /// </summary>
    public class AviutlOutputDialog : Form
    {
        /// <summary>
        /// Fixed suffix of the window caption; progress and result texts are put in brackets before
        /// it, e.g. "[30/300] " followed by this text.
        /// </summary>
        private const string CaptionBase = "AviUtl出力プラグイン利用";

        /// <summary>
        /// 呼び出しの都合上のデリゲート型の宣言。
        /// </summary>
        private delegate void SetControlTextDelegate(Control c, string text);
        /// <summary>
        /// These delegate types let the helpers below call themselves again through Control.Invoke
        /// when they are reached from the worker thread.
        /// </summary>
        private delegate void ShowMessageBoxDelegate(string text, string caption, MessageBoxButtons buttons);
        private delegate void UpdatePreviewImageDelegate();
        private System.Windows.Forms.PictureBox picturePreview;
        private System.Windows.Forms.Label labelProgress;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.CheckBox checkPreview;
        private System.Windows.Forms.ContextMenuStrip cmenuResize;
        private System.Windows.Forms.ToolStripMenuItem cmenuResizeX05;
        private System.Windows.Forms.ToolStripMenuItem cmenuResizeX10;
        private System.Windows.Forms.ToolStripMenuItem cmenuResizeX20;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Configuration key "AviutlOutputDialog:PreviewEnabled", under which the preview checkbox
        /// state is kept between runs.
        /// </summary>
        private readonly string PreviewEnabledKeyName = typeof(AviutlOutputDialog).Name + ":PreviewEnabled";

        /// <summary>
        /// 参照するAviUtl出力プラグイン情報。
        /// </summary>
        OutputPlugin _plugin;

        /// <summary>
        /// 参照する出力情報。
        /// </summary>
        IOutputInfo _info;

        /// <summary>
        /// 処理の中断に使用するインターフェイス。
        /// </summary>
        IAbortable _aborter;

        /// <summary>
        /// プレビューイメージの取得に使用するインターフェイス。
        /// </summary>
        IHavePreviewImage _hasPreview;

        /// <summary>
        /// 利用する処理スレッド。
        /// </summary>
        Thread _thread;

        /// <summary>
        /// 作業フォルダを入れ替えているかどうか。
        /// </summary>
        bool _curDirPushed = false;

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        /// <param name="plugin">実行するAviUtl出力プラグイン情報</param>
        /// <param name="info">出力情報</param>
        /// <param name="aborter">処理を中断することのできるインターフェイス</param>
        public AviutlOutputDialog(OutputPlugin plugin, IOutputInfo info, IAbortable aborter, IHavePreviewImage hasPreview)
        {
            if (info == null) throw new ArgumentNullException("info");
            if (aborter == null) throw new ArgumentNullException("aborter");

            _plugin = plugin;
            _info = info;
            _aborter = aborter;
            // hasPreview may be null; every preview path checks it, and the load step hides the
            // checkbox in that case.
            _hasPreview = hasPreview;

            this.InitializeComponent();
        }

        /// <summary>
        /// ダイアログが読み込まれるときの処理。
        /// </summary>
        private void AviutlOutputDialog_Load(object sender, EventArgs e)
        {
            // プレビューが使用できる場合、読み込み。
            if (_hasPreview == null)
            {
                // With no preview source the checkbox is unchecked and hidden, so UpdatePreview
                // never draws.
                checkPreview.Checked = false;
                checkPreview.Visible = false;
            }
            else if(LibraryConfig.Datas.ContainsKey(PreviewEnabledKeyName))
            {
                // The window is fitted to the preview image at 1x only when a setting was saved by
                // an earlier close; if no image exists yet, ResizeByPreview returns false and
                // nothing changes.
                ResizeByPreview(1.0);
                try
                {
                    // A stored value that is not a Boolean throws on the cast and is ignored,
                    // keeping the designer default of checked.
                    checkPreview.Checked = (Boolean)LibraryConfig.Datas[PreviewEnabledKeyName];
                }
                catch
                {
                }
            }

            // イベントの登録。
            _info.FrameProgress += new FrameProgressDelegate(this.UpdateFrameProgress);
            // Both handlers are attached before the thread starts, so progress and preview events
            // raised during Execute reach the dialog.
            _info.UpdatePreview += new UpdatePreviewDelegate(this.UpdatePreview);

            // カレントディレクトリ変更。
            CurrentDirectoryStack.Instance.Push(Path.GetDirectoryName(_plugin.PluginFilePath));
            // Set regardless of Push's result; Push keeps the old directory on its stack even when
            // the change fails, so the Pop done on close stays balanced.
            _curDirPushed = true;

            // 処理を別スレッドへ投げる。
            _thread = new Thread(OutputThread);
            // OutputThread runs the plugin; a new Thread is a foreground thread by default, and
            // FormClosing waits for it with Join.
            _thread.Start();
            // The designer leaves this button disabled, and FormClosing refuses to close while it
            // is disabled, so the dialog cannot close before the thread and the directory change
            // exist.
            buttonClose.Enabled = true;
        }

        /// <summary>
        /// ダイアログを閉じようとしているとき。
        /// </summary>
        private void AviutlOutputDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A disabled close button means either that loading has not finished or that an abort
            // is in progress; closing is cancelled in both cases.
            if (!buttonClose.Enabled)
            {
                e.Cancel = true;
                this.DialogResult = DialogResult.None;
            }
            else if (_thread.IsAlive)
            {
                // The thread is still running, so closing now would cut the output short; the user
                // decides whether to abort.
                DialogResult result = MessageBox.Show(this, "出力を中断しますか？", "処理の中断", MessageBoxButtons.YesNo);

                if (result == DialogResult.Yes)
                {
                    try
                    {
                        this.buttonClose.Enabled = false;
                        // Abort only signals the work to stop. The loop then waits in 10 ms slices
                        // and pumps messages with DoEvents, so the worker's Invoke calls (progress
                        // text, error box) can still run on this thread instead of deadlocking
                        // against Join. Repeated close attempts during the wait hit the
                        // disabled-button branch and are cancelled.
                        _aborter.Abort();
                        while (!_thread.Join(10))
                        {
                            Application.DoEvents();
                        }
                    }
                    finally
                    {
                        this.buttonClose.Enabled = true;
                        // Cancel marks an aborted output; doing this in finally makes the button
                        // usable again even if the wait throws.
                        this.DialogResult = DialogResult.Cancel;
                    }
                }
                else
                {
                    e.Cancel = true;
                    this.DialogResult = DialogResult.None;
                }

            }
            else
            {
                // The thread has finished, whether it succeeded or failed, so the close reports
                // OK.
                this.DialogResult = DialogResult.OK;
            }

            // ダイアログが閉じられようとしていたら、後始末。
            if (this.DialogResult != DialogResult.None)
            {
                // Reached only when the close goes ahead. The checkbox state is stored, and a
                // failing Save is ignored so that closing still proceeds.
                if (_hasPreview != null)
                {
                    LibraryConfig.Datas[this.PreviewEnabledKeyName] = checkPreview.Checked;
                    try
                    {
                        LibraryConfig.Datas.Save();
                    }
                    catch
                    {
                    }
                }
                // The flag makes the Pop happen only once even if FormClosing runs again, keeping
                // the shared directory stack balanced.
                if (_curDirPushed)
                {
                    CurrentDirectoryStack.Instance.Pop();
                    _curDirPushed = false;
                }
            }
        }

        /// <summary>
        /// ウィンドウサイズの調整。
        /// </summary>
        /// <param name="rate">変更の割合（0：最小化、1：元のサイズに戻す、2.0：元のサイズの2倍にする）</param>
        /// <returns>変更できたかどうか</returns>
        public Boolean ResizeByPreview(Double rate)
        {
            // The window size changes by the difference between the scaled image and the current
            // picture box. Because the picture box is anchored on all four sides, it grows or
            // shrinks by the same amount. Example: a 640x480 image at rate 0.5 gives 320x240;
            // against the 512x384 box, the form shrinks by 192 by 144. A rate that gives zero
            // width or height, such as 0, leaves the window unchanged and returns false. A missing
            // image or any exception also returns false.
            Boolean result = false;
            try
            {
                // プレビューの拡大率通りに、ウィンドウのサイズを調整。
                if (_hasPreview != null && _hasPreview.PreviewImage != null)
                {
                    System.Drawing.Size previewsize = _hasPreview.PreviewImage.Size;
                    previewsize.Width = (int)(previewsize.Width * rate);
                    previewsize.Height = (int)(previewsize.Height * rate);

                    if (previewsize.Width > 0 && previewsize.Height > 0)
                    {
                        int w = previewsize.Width - this.picturePreview.Width;
                        int h = previewsize.Height - this.picturePreview.Height;
                        this.Width += w;
                        this.Height += h;

                        result = true;
                    }
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// コントロールのテキストを変更。
        /// </summary>
        /// <param name="c">変更するコントロール</param>
        /// <param name="text">変更するテキスト</param>
        private void SetControlText(Control c, String text)
        {
            // Invoke is synchronous, so a caller on the worker thread waits until the UI thread
            // has set the text.
            if (this.InvokeRequired)
            {
                this.Invoke(new SetControlTextDelegate(this.SetControlText), c, text);
            }
            else
            {
                c.Text = text;
            }
        }

        /// <summary>
        /// プレビュー用のイメージを更新。
        /// </summary>
        private void UpdatePreviewImage()
        {
            if (this.InvokeRequired)
            {
                // Runs again on the UI thread; the image is read from the preview source at that
                // moment, not at the time of the event.
                this.Invoke(new UpdatePreviewImageDelegate(this.UpdatePreviewImage));
            }
            else
            {
                if (_hasPreview != null)
                {
                    System.Drawing.Image img = _hasPreview.PreviewImage;
                    if (img != null)
                    {
                        // Zoom keeps the image's aspect ratio when the window size differs from
                        // it; a null image leaves the previous frame on screen.
                        this.picturePreview.Image = img;
                        this.picturePreview.SizeMode = PictureBoxSizeMode.Zoom;
                    }
                }
            }
        }

        /// <summary>
        /// メッセージボックスを表示する。
        /// </summary>
        private void ShowMessageBox(string text, string caption, MessageBoxButtons buttons)
        {
            if (this.InvokeRequired)
            {
                // The worker blocks here until the user dismisses the box, because Invoke waits
                // for the modal call to return.
                this.Invoke(new ShowMessageBoxDelegate(this.ShowMessageBox), text, caption, buttons);
            }
            else
            {
                MessageBox.Show(this, text, caption, buttons);
            }
        }

        /// <summary>
        /// 処理を行うスレッドで実行するメソッド。
        /// </summary>
        private void OutputThread()
        {
            bool result = false;
            try
            {
                // 実行。
                result = _plugin.Execute(_info);
            }
            catch (Exception ex)
            {
                // 例外が起きたら出力を中断して通知。
                if (!_info.IsOutputAborted)
                {
                    // An exception raised after the output was aborted is not reported; result
                    // becomes false either way.
                    ShowMessageBox(ex.Message, "エラー", MessageBoxButtons.OK);
                }

                result = false;
            }

            // 終了したことをダイアログに通知する。
            if (!_info.IsOutputAborted)
            {
                // After an abort nothing is written here. Otherwise the label and caption show the
                // completion or failure text, and the button label changes from its abort text to
                // a close text.
                String text = (result) ? "完了" : "失敗";
                SetControlText(this.labelProgress, text);
                SetControlText(this.buttonClose, "閉じる(&C)");
                SetControlText(this, "[" + text + "] " + CaptionBase);
            }
        }

        /// <summary>
        /// フレーム進行状況を更新する。
        /// </summary>
        private bool UpdateFrameProgress(int frames, int totalFrames)
        {
            // For example, frames 30 and totalFrames 300 give "30/300" in the label and "[30/300]
            // " before the caption base; the method always returns true.
            String text = frames + "/" + totalFrames;
            SetControlText(this.labelProgress, text);
            SetControlText(this, "[" + text + "] " + CaptionBase);
            return true;
        }

        /// <summary>
        /// プレビューイメージ画像を更新する。
        /// </summary>
        private bool UpdatePreview()
        {
            // Unchecking the box skips the update but leaves the last drawn image in place; the
            // method always returns true.
            if (_hasPreview != null && checkPreview.Checked)
            {
                UpdatePreviewImage();
            }

            return true;
        }

        /// <summary>
        /// プレビューイメージ画像拡大・縮小
        /// </summary>
        private void cmenuResizeX05_Click(object sender, EventArgs e)
        {
            // Each menu item sizes the window to a multiple of the preview image. The result of
            // ResizeByPreview is ignored, so nothing happens when there is no image.
            ResizeByPreview(0.5);
        }

        private void cmenuResizeX10_Click(object sender, EventArgs e)
        {
            ResizeByPreview(1.0);
        }

        private void cmenuResizeX20_Click(object sender, EventArgs e)
        {
            ResizeByPreview(2.0);
        }

        /// <summary>
        /// クリーンアップ処理。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components owns the context menu, so the menu is disposed together with the form.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード
        /// <summary>
        /// Designer layout: the close button starts disabled and serves as CancelButton with
        /// DialogResult Cancel, so both Esc and the button pass through FormClosing. The preview
        /// box is anchored on all sides, which ResizeByPreview relies on.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.picturePreview = new System.Windows.Forms.PictureBox();
            this.labelProgress = new System.Windows.Forms.Label();
            this.buttonClose = new System.Windows.Forms.Button();
            this.checkPreview = new System.Windows.Forms.CheckBox();
            this.cmenuResize = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.cmenuResizeX05 = new System.Windows.Forms.ToolStripMenuItem();
            this.cmenuResizeX10 = new System.Windows.Forms.ToolStripMenuItem();
            this.cmenuResizeX20 = new System.Windows.Forms.ToolStripMenuItem();
            ((System.ComponentModel.ISupportInitialize)(this.picturePreview)).BeginInit();
            this.cmenuResize.SuspendLayout();
            this.SuspendLayout();
            // 
            // picturePreview
            // 
            this.picturePreview.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.picturePreview.BackColor = System.Drawing.Color.Black;
            this.picturePreview.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.picturePreview.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.picturePreview.ContextMenuStrip = this.cmenuResize;
            this.picturePreview.ErrorImage = null;
            this.picturePreview.InitialImage = null;
            this.picturePreview.Location = new System.Drawing.Point(1, 1);
            this.picturePreview.Name = "picturePreview";
            this.picturePreview.Size = new System.Drawing.Size(512, 384);
            this.picturePreview.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picturePreview.TabIndex = 0;
            this.picturePreview.TabStop = false;
            // 
            // labelProgress
            // 
            this.labelProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelProgress.Location = new System.Drawing.Point(151, 388);
            this.labelProgress.Name = "labelProgress";
            this.labelProgress.Size = new System.Drawing.Size(362, 14);
            this.labelProgress.TabIndex = 1;
            this.labelProgress.Text = "0/0";
            this.labelProgress.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // buttonClose
            // 
            this.buttonClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonClose.Enabled = false;
            this.buttonClose.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonClose.Location = new System.Drawing.Point(413, 405);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(100, 23);
            this.buttonClose.TabIndex = 3;
            this.buttonClose.Text = "中断する(&C)";
            this.buttonClose.UseVisualStyleBackColor = true;
            // 
            // checkPreview
            // 
            this.checkPreview.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkPreview.AutoSize = true;
            this.checkPreview.Checked = true;
            this.checkPreview.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkPreview.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.checkPreview.Location = new System.Drawing.Point(12, 400);
            this.checkPreview.Name = "checkPreview";
            this.checkPreview.Size = new System.Drawing.Size(133, 16);
            this.checkPreview.TabIndex = 2;
            this.checkPreview.Text = "プレビューを表示する(&P)";
            this.checkPreview.UseVisualStyleBackColor = true;
            // 
            // cmenuResize
            // 
            this.cmenuResize.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmenuResizeX05,
            this.cmenuResizeX10,
            this.cmenuResizeX20});
            this.cmenuResize.Name = "cmenuResize";
            this.cmenuResize.Size = new System.Drawing.Size(153, 92);
            // 
            // cmenuResizeX05
            // 
            this.cmenuResizeX05.Name = "cmenuResizeX05";
            this.cmenuResizeX05.Size = new System.Drawing.Size(152, 22);
            this.cmenuResizeX05.Text = "x0.5";
            this.cmenuResizeX05.ToolTipText = "元動画サイズの半分で表示";
            this.cmenuResizeX05.Click += new System.EventHandler(this.cmenuResizeX05_Click);
            // 
            // cmenuResizeX10
            // 
            this.cmenuResizeX10.Name = "cmenuResizeX10";
            this.cmenuResizeX10.Size = new System.Drawing.Size(152, 22);
            this.cmenuResizeX10.Text = "x1";
            this.cmenuResizeX10.ToolTipText = "元動画サイズで表示";
            this.cmenuResizeX10.Click += new System.EventHandler(this.cmenuResizeX10_Click);
            // 
            // cmenuResizeX20
            // 
            this.cmenuResizeX20.Name = "cmenuResizeX20";
            this.cmenuResizeX20.Size = new System.Drawing.Size(152, 22);
            this.cmenuResizeX20.Text = "x2";
            this.cmenuResizeX20.ToolTipText = "元動画サイズの2倍で表示";
            this.cmenuResizeX20.Click += new System.EventHandler(this.cmenuResizeX20_Click);
            // 
            // AviutlOutputDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonClose;
            this.ClientSize = new System.Drawing.Size(513, 428);
            this.Controls.Add(this.checkPreview);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.labelProgress);
            this.Controls.Add(this.picturePreview);
            this.MinimumSize = new System.Drawing.Size(260, 70);
            this.Name = "AviutlOutputDialog";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "AviUtl出力プラグイン実行中...";
            this.Load += new System.EventHandler(this.AviutlOutputDialog_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AviutlOutputDialog_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.picturePreview)).EndInit();
            this.cmenuResize.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
