namespace TelraRen.AutoExit.Tray
{
    partial class DlgClient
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DlgClient));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.popCancelShutdownMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.popWakeUpServerMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.popWakeUpServerAutomaticallyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.popDiagnoseMenuitem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.popExitMenuitem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyIcon1.BalloonTipText = "AutoExit for WHS Client";
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "AutoExit for WHS Client";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.popCancelShutdownMenuItem,
            this.popWakeUpServerMenuItem,
            this.popWakeUpServerAutomaticallyMenuItem,
            this.toolStripMenuItem2,
            this.popDiagnoseMenuitem,
            this.toolStripMenuItem1,
            this.popExitMenuitem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(232, 126);
            // 
            // popCancelShutdownMenuItem
            // 
            this.popCancelShutdownMenuItem.Name = "popCancelShutdownMenuItem";
            this.popCancelShutdownMenuItem.Size = new System.Drawing.Size(231, 22);
            this.popCancelShutdownMenuItem.Text = "&Cancel shutdown";
            this.popCancelShutdownMenuItem.Click += new System.EventHandler(this.popCancelShutdownMenuItem_Click);
            // 
            // popWakeUpServerMenuItem
            // 
            this.popWakeUpServerMenuItem.Name = "popWakeUpServerMenuItem";
            this.popWakeUpServerMenuItem.Size = new System.Drawing.Size(231, 22);
            this.popWakeUpServerMenuItem.Text = "&Wake up server now";
            this.popWakeUpServerMenuItem.Click += new System.EventHandler(this.popWakeUpServerMenuItem_Click);
            // 
            // popWakeUpServerAutomaticallyMenuItem
            // 
            this.popWakeUpServerAutomaticallyMenuItem.CheckOnClick = true;
            this.popWakeUpServerAutomaticallyMenuItem.Name = "popWakeUpServerAutomaticallyMenuItem";
            this.popWakeUpServerAutomaticallyMenuItem.Size = new System.Drawing.Size(231, 22);
            this.popWakeUpServerAutomaticallyMenuItem.Text = "Wake up server &Automatically";
            this.popWakeUpServerAutomaticallyMenuItem.CheckedChanged += new System.EventHandler(this.popWakeUpServerAutomaticallyMenuItem_CheckedChanged);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(228, 6);
            // 
            // popDiagnoseMenuitem
            // 
            this.popDiagnoseMenuitem.Name = "popDiagnoseMenuitem";
            this.popDiagnoseMenuitem.Size = new System.Drawing.Size(231, 22);
            this.popDiagnoseMenuitem.Text = "&Diagnose";
            this.popDiagnoseMenuitem.Click += new System.EventHandler(this.popDiagnoseMenuitem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(228, 6);
            // 
            // popExitMenuitem
            // 
            this.popExitMenuitem.Name = "popExitMenuitem";
            this.popExitMenuitem.Size = new System.Drawing.Size(231, 22);
            this.popExitMenuitem.Text = "&Exit";
            this.popExitMenuitem.Click += new System.EventHandler(this.popExitMenuitem_Click);
            // 
            // DlgClient
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 264);
            this.Name = "DlgClient";
            this.ShowInTaskbar = false;
            this.Text = "AutoExit for WHS Client Tray";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.DlgClient_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DlgClient_FormClosing);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem popExitMenuitem;
        private System.Windows.Forms.ToolStripMenuItem popDiagnoseMenuitem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem popCancelShutdownMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem popWakeUpServerMenuItem;
        private System.Windows.Forms.ToolStripMenuItem popWakeUpServerAutomaticallyMenuItem;
    }
}
