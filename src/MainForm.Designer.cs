namespace FO4FaceRipper
{
    partial class MainForm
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
            this.sourceLabel = new System.Windows.Forms.Label();
            this.sourcePath = new System.Windows.Forms.TextBox();
            this.sourceBrowse = new System.Windows.Forms.Button();
            this.sourceId = new System.Windows.Forms.TextBox();
            this.sourceLoad = new System.Windows.Forms.Button();
            this.sourceDump = new System.Windows.Forms.Button();
            this.targetLabel = new System.Windows.Forms.Label();
            this.targetPath = new System.Windows.Forms.TextBox();
            this.targetBrowse = new System.Windows.Forms.Button();
            this.targetId = new System.Windows.Forms.TextBox();
            this.targetLoad = new System.Windows.Forms.Button();
            this.targetDump = new System.Windows.Forms.Button();
            this.copyFace = new System.Windows.Forms.Button();
            this.resetFace = new System.Windows.Forms.Button();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.SuspendLayout();
            // 
            // sourceLabel
            // 
            this.sourceLabel.AutoSize = true;
            this.sourceLabel.Location = new System.Drawing.Point(12, 17);
            this.sourceLabel.Name = "sourceLabel";
            this.sourceLabel.Size = new System.Drawing.Size(41, 13);
            this.sourceLabel.TabIndex = 0;
            this.sourceLabel.Text = "Source";
            // 
            // sourcePath
            // 
            this.sourcePath.Location = new System.Drawing.Point(59, 14);
            this.sourcePath.Name = "sourcePath";
            this.sourcePath.Size = new System.Drawing.Size(300, 20);
            this.sourcePath.TabIndex = 1;
            // 
            // sourceBrowse
            // 
            this.sourceBrowse.Location = new System.Drawing.Point(365, 12);
            this.sourceBrowse.Name = "sourceBrowse";
            this.sourceBrowse.Size = new System.Drawing.Size(27, 23);
            this.sourceBrowse.TabIndex = 2;
            this.sourceBrowse.Text = "...";
            this.sourceBrowse.UseVisualStyleBackColor = true;
            this.sourceBrowse.Click += new System.EventHandler(this.sourceBrowse_Click);
            // 
            // sourceId
            // 
            this.sourceId.Location = new System.Drawing.Point(398, 14);
            this.sourceId.Name = "sourceId";
            this.sourceId.Size = new System.Drawing.Size(70, 20);
            this.sourceId.TabIndex = 3;
            // 
            // sourceLoad
            // 
            this.sourceLoad.Location = new System.Drawing.Point(474, 12);
            this.sourceLoad.Name = "sourceLoad";
            this.sourceLoad.Size = new System.Drawing.Size(60, 23);
            this.sourceLoad.TabIndex = 4;
            this.sourceLoad.Text = "Load";
            this.sourceLoad.UseVisualStyleBackColor = true;
            this.sourceLoad.Click += new System.EventHandler(this.sourceLoad_Click);
            // 
            // sourceDump
            // 
            this.sourceDump.Location = new System.Drawing.Point(540, 12);
            this.sourceDump.Name = "sourceDump";
            this.sourceDump.Size = new System.Drawing.Size(60, 23);
            this.sourceDump.TabIndex = 5;
            this.sourceDump.Text = "Dump";
            this.sourceDump.UseVisualStyleBackColor = true;
            this.sourceDump.Click += new System.EventHandler(this.sourceDump_Click);
            // 
            // targetLabel
            // 
            this.targetLabel.AutoSize = true;
            this.targetLabel.Location = new System.Drawing.Point(12, 46);
            this.targetLabel.Name = "targetLabel";
            this.targetLabel.Size = new System.Drawing.Size(41, 13);
            this.targetLabel.TabIndex = 6;
            this.targetLabel.Text = "Target";
            // 
            // targetPath
            // 
            this.targetPath.Location = new System.Drawing.Point(59, 43);
            this.targetPath.Name = "targetPath";
            this.targetPath.Size = new System.Drawing.Size(300, 20);
            this.targetPath.TabIndex = 7;
            // 
            // targetBrowse
            // 
            this.targetBrowse.Location = new System.Drawing.Point(365, 41);
            this.targetBrowse.Name = "targetBrowse";
            this.targetBrowse.Size = new System.Drawing.Size(27, 23);
            this.targetBrowse.TabIndex = 8;
            this.targetBrowse.Text = "...";
            this.targetBrowse.UseVisualStyleBackColor = true;
            this.targetBrowse.Click += new System.EventHandler(this.targetBrowse_Click);
            // 
            // targetId
            // 
            this.targetId.Location = new System.Drawing.Point(398, 43);
            this.targetId.Name = "targetId";
            this.targetId.Size = new System.Drawing.Size(70, 20);
            this.targetId.TabIndex = 9;
            // 
            // targetLoad
            // 
            this.targetLoad.Location = new System.Drawing.Point(474, 41);
            this.targetLoad.Name = "targetLoad";
            this.targetLoad.Size = new System.Drawing.Size(60, 23);
            this.targetLoad.TabIndex = 10;
            this.targetLoad.Text = "Load";
            this.targetLoad.UseVisualStyleBackColor = true;
            this.targetLoad.Click += new System.EventHandler(this.targetLoad_Click);
            // 
            // targetDump
            // 
            this.targetDump.Location = new System.Drawing.Point(540, 41);
            this.targetDump.Name = "targetDump";
            this.targetDump.Size = new System.Drawing.Size(60, 23);
            this.targetDump.TabIndex = 11;
            this.targetDump.Text = "Dump";
            this.targetDump.UseVisualStyleBackColor = true;
            this.targetDump.Click += new System.EventHandler(this.targetDump_Click);
            // 
            // copyFace
            // 
            this.copyFace.Location = new System.Drawing.Point(59, 70);
            this.copyFace.Name = "copyFace";
            this.copyFace.Size = new System.Drawing.Size(90, 23);
            this.copyFace.TabIndex = 12;
            this.copyFace.Text = "Copy face";
            this.copyFace.UseVisualStyleBackColor = true;
            this.copyFace.Click += new System.EventHandler(this.copyFace_Click);
            // 
            // resetFace
            // 
            this.resetFace.Location = new System.Drawing.Point(155, 70);
            this.resetFace.Name = "resetFace";
            this.resetFace.Size = new System.Drawing.Size(90, 23);
            this.resetFace.TabIndex = 13;
            this.resetFace.Text = "Reset face";
            this.resetFace.UseVisualStyleBackColor = true;
            this.resetFace.Click += new System.EventHandler(this.resetFace_Click);
            // 
            // openFileDialog
            // 
            this.openFileDialog.Filter = "Fallout 4 saves (*.fos)|*.fos|Fallout 4 plugins (*.esp)|*.esp";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(612, 105);
            this.Controls.Add(this.copyFace);
            this.Controls.Add(this.resetFace);
            this.Controls.Add(this.sourceLabel);
            this.Controls.Add(this.sourcePath);
            this.Controls.Add(this.sourceBrowse);
            this.Controls.Add(this.sourceId);
            this.Controls.Add(this.sourceLoad);
            this.Controls.Add(this.sourceDump);
            this.Controls.Add(this.targetLabel);
            this.Controls.Add(this.targetPath);
            this.Controls.Add(this.targetBrowse);
            this.Controls.Add(this.targetId);
            this.Controls.Add(this.targetLoad);
            this.Controls.Add(this.targetDump);
            this.Name = "MainForm";
            this.Text = "FO4 Face Ripper";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label sourceLabel;
        private System.Windows.Forms.TextBox sourcePath;
        private System.Windows.Forms.Button sourceBrowse;
        private System.Windows.Forms.TextBox sourceId;
        private System.Windows.Forms.Button sourceLoad;
        private System.Windows.Forms.Button sourceDump;
        private System.Windows.Forms.Label targetLabel;
        private System.Windows.Forms.TextBox targetPath;
        private System.Windows.Forms.Button targetBrowse;
        private System.Windows.Forms.TextBox targetId;
        private System.Windows.Forms.Button targetLoad;
        private System.Windows.Forms.Button targetDump;
        private System.Windows.Forms.Button copyFace;
        private System.Windows.Forms.Button resetFace;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
    }
}
