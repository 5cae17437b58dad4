namespace JalvaDex
{
    partial class frm_update
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frm_update));
            this.txt_info = new System.Windows.Forms.TextBox();
            this.lbl_connection = new System.Windows.Forms.Label();
            this.txt_connection = new System.Windows.Forms.TextBox();
            this.btn_update = new System.Windows.Forms.Button();
            this.progress = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // txt_info
            // 
            this.txt_info.Location = new System.Drawing.Point(12, 12);
            this.txt_info.Multiline = true;
            this.txt_info.ReadOnly = true;
            this.txt_info.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txt_info.Size = new System.Drawing.Size(460, 160);
            // 
            // lbl_connection
            // 
            this.lbl_connection.Location = new System.Drawing.Point(12, 184);
            this.lbl_connection.Size = new System.Drawing.Size(460, 16);
            this.lbl_connection.Text = "Connection string bazy danych:";
            // 
            // txt_connection
            // 
            this.txt_connection.Location = new System.Drawing.Point(12, 204);
            this.txt_connection.Size = new System.Drawing.Size(460, 20);
            // 
            // btn_update
            // 
            this.btn_update.Location = new System.Drawing.Point(372, 236);
            this.btn_update.Size = new System.Drawing.Size(100, 24);
            this.btn_update.Text = "Aktualizuj";
            this.btn_update.Click += new System.EventHandler(this.btn_update_Click);
            // 
            // progress
            // 
            this.progress.Location = new System.Drawing.Point(12, 236);
            this.progress.Size = new System.Drawing.Size(350, 24);
            // 
            // frm_update
            // 
            this.ClientSize = new System.Drawing.Size(484, 272);
            this.Controls.Add(this.txt_info);
            this.Controls.Add(this.lbl_connection);
            this.Controls.Add(this.txt_connection);
            this.Controls.Add(this.btn_update);
            this.Controls.Add(this.progress);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            resources.ApplyResources(this, "$this");
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox txt_info;
        private System.Windows.Forms.Label lbl_connection;
        private System.Windows.Forms.TextBox txt_connection;
        private System.Windows.Forms.Button btn_update;
        private System.Windows.Forms.ProgressBar progress;
    }
}
