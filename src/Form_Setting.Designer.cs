namespace 将棋生主ランクNCV
{
    partial class Form_Setting
    {
        /// <summary>
        /// 必要なデザイナー変数です。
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

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.label_login_id = new System.Windows.Forms.Label();
            this.textBox_login_id = new System.Windows.Forms.TextBox();
            this.checkBox_update = new System.Windows.Forms.CheckBox();
            this.checkBox_auto_comment = new System.Windows.Forms.CheckBox();
            this.checkBox_perm = new System.Windows.Forms.CheckBox();
            this.checkBox_owner = new System.Windows.Forms.CheckBox();
            this.button_ok = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label_login_id
            // 
            this.label_login_id.AutoSize = true;
            this.label_login_id.Location = new System.Drawing.Point(12, 15);
            this.label_login_id.Name = "label_login_id";
            this.label_login_id.Size = new System.Drawing.Size(60, 12);
            this.label_login_id.TabIndex = 0;
            this.label_login_id.Text = "ログインID";
            // 
            // textBox_login_id
            // 
            this.textBox_login_id.Location = new System.Drawing.Point(90, 12);
            this.textBox_login_id.Name = "textBox_login_id";
            this.textBox_login_id.Size = new System.Drawing.Size(180, 19);
            this.textBox_login_id.TabIndex = 1;
            // 
            // checkBox_update
            // 
            this.checkBox_update.AutoSize = true;
            this.checkBox_update.Location = new System.Drawing.Point(14, 44);
            this.checkBox_update.Name = "checkBox_update";
            this.checkBox_update.Size = new System.Drawing.Size(120, 16);
            this.checkBox_update.TabIndex = 2;
            this.checkBox_update.Text = "1時間ごとに更新";
            // 
            // checkBox_auto_comment
            // 
            this.checkBox_auto_comment.AutoSize = true;
            this.checkBox_auto_comment.Location = new System.Drawing.Point(14, 66);
            this.checkBox_auto_comment.Name = "checkBox_auto_comment";
            this.checkBox_auto_comment.Size = new System.Drawing.Size(120, 16);
            this.checkBox_auto_comment.TabIndex = 3;
            this.checkBox_auto_comment.Text = "自動コメント";
            // 
            // checkBox_perm
            // 
            this.checkBox_perm.AutoSize = true;
            this.checkBox_perm.Location = new System.Drawing.Point(14, 88);
            this.checkBox_perm.Name = "checkBox_perm";
            this.checkBox_perm.Size = new System.Drawing.Size(120, 16);
            this.checkBox_perm.TabIndex = 4;
            this.checkBox_perm.Text = "/perm";
            // 
            // checkBox_owner
            // 
            this.checkBox_owner.AutoSize = true;
            this.checkBox_owner.Location = new System.Drawing.Point(14, 110);
            this.checkBox_owner.Name = "checkBox_owner";
            this.checkBox_owner.Size = new System.Drawing.Size(120, 16);
            this.checkBox_owner.TabIndex = 5;
            this.checkBox_owner.Text = "主コメとして投稿";
            // 
            // button_ok
            // 
            this.button_ok.Location = new System.Drawing.Point(195, 136);
            this.button_ok.Name = "button_ok";
            this.button_ok.Size = new System.Drawing.Size(75, 23);
            this.button_ok.TabIndex = 6;
            this.button_ok.Text = "OK";
            this.button_ok.Click += new System.EventHandler(this.button_ok_Click);
            // 
            // Form_Setting
            // 
            this.AcceptButton = this.button_ok;
            this.ClientSize = new System.Drawing.Size(284, 171);
            this.Controls.Add(this.label_login_id);
            this.Controls.Add(this.textBox_login_id);
            this.Controls.Add(this.checkBox_update);
            this.Controls.Add(this.checkBox_auto_comment);
            this.Controls.Add(this.checkBox_perm);
            this.Controls.Add(this.checkBox_owner);
            this.Controls.Add(this.button_ok);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form_Setting";
            this.Text = "将棋生主ランクNCV 設定";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label_login_id;
        private System.Windows.Forms.TextBox textBox_login_id;
        private System.Windows.Forms.CheckBox checkBox_update;
        private System.Windows.Forms.CheckBox checkBox_auto_comment;
        private System.Windows.Forms.CheckBox checkBox_perm;
        private System.Windows.Forms.CheckBox checkBox_owner;
        private System.Windows.Forms.Button button_ok;
    }
}
