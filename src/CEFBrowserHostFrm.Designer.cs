namespace EmbeddedBrowserHost
{
    partial class CEFBrowserHostFrm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.c_browserHostPnl = new System.Windows.Forms.Panel();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.c_browserHostPnl.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // c_browserHostPnl
            // 
            this.c_browserHostPnl.Controls.Add(this.statusStrip1);
            this.c_browserHostPnl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.c_browserHostPnl.Location = new System.Drawing.Point(0, 0);
            this.c_browserHostPnl.Name = "c_browserHostPnl";
            this.c_browserHostPnl.Size = new System.Drawing.Size(772, 507);
            this.c_browserHostPnl.TabIndex = 0;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 485);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(772, 22);
            this.statusStrip1.TabIndex = 0;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(0, 17);
            // 
            // CEFBrowserHostFrm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(772, 485);
            this.Controls.Add(this.c_browserHostPnl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.KeyPreview = true;
            this.Name = "CEFBrowserHostFrm";
            this.Text = "Form1";
            this.Activated += new System.EventHandler(this.CEFBrowserHostFrm_Activated);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.CEFBrowserHostFrm_FormClosed);
            this.Load += new System.EventHandler(this.CEFBrowserHostFrm_Load);
            this.VisibleChanged += new System.EventHandler(this.CEFBrowserHostFrm_VisibleChanged);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.CEFBrowserHostFrm_KeyDown);
            this.c_browserHostPnl.ResumeLayout(false);
            this.c_browserHostPnl.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel c_browserHostPnl;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
    }
}
