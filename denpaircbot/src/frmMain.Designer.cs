namespace denpaircbot
{
	partial class frmMain
	{
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースを破棄する場合は true を、破棄しない場合は false を指定します。</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows フォーム デザイナで生成されたコード

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.txtMain = new System.Windows.Forms.TextBox();
			this.tmrRandomTalk = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// txtMain
			// 
			this.txtMain.BackColor = System.Drawing.Color.Black;
			this.txtMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtMain.ForeColor = System.Drawing.Color.Lime;
			this.txtMain.Location = new System.Drawing.Point(0,0);
			this.txtMain.Multiline = true;
			this.txtMain.Name = "txtMain";
			this.txtMain.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtMain.Size = new System.Drawing.Size(392,273);
			this.txtMain.TabIndex = 0;
			this.txtMain.WordWrap = false;
			// 
			// tmrRandomTalk
			// 
			this.tmrRandomTalk.Interval = 60000;
			this.tmrRandomTalk.Tick += new System.EventHandler(this.tmrRandomTalk_Tick);
			// 
			// frmMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F,12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(392,273);
			this.Controls.Add(this.txtMain);
			this.Name = "frmMain";
			this.Text = "毒電波IRCBOT";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_FormClosing);
			this.Load += new System.EventHandler(this.frmMain_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.TextBox txtMain;
		private System.Windows.Forms.Timer tmrRandomTalk;

	}
}
