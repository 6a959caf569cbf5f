using System.Windows.Forms;

namespace InteractiveSurfaceDetectionSoftware
{
    partial class MainView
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
            if (disposing && this.components != null)
            {
                this.components.Dispose();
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
            this.L_FrameCounter = new System.Windows.Forms.Label();
            this.L_ProcessedCounter = new System.Windows.Forms.Label();
            this.P_Settings = new System.Windows.Forms.Panel();
            this.L_MinSize = new System.Windows.Forms.Label();
            this.L_Filter = new System.Windows.Forms.Label();
            this.UD_Filter = new System.Windows.Forms.NumericUpDown();
            this.UD_MinSize = new System.Windows.Forms.NumericUpDown();
            this.CB_VFlip = new System.Windows.Forms.CheckBox();
            this.CB_HFlip = new System.Windows.Forms.CheckBox();
            this.I_FrameImage = new System.Windows.Forms.PictureBox();
            this.P_Settings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.UD_Filter)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.UD_MinSize)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.I_FrameImage)).BeginInit();
            this.SuspendLayout();
            // 
            // L_FrameCounter
            // 
            this.L_FrameCounter.AutoSize = true;
            this.L_FrameCounter.BackColor = System.Drawing.SystemColors.Window;
            this.L_FrameCounter.Location = new System.Drawing.Point(10, 10);
            this.L_FrameCounter.Name = "L_FrameCounter";
            this.L_FrameCounter.Size = new System.Drawing.Size(16, 17);
            this.L_FrameCounter.TabIndex = 0;
            this.L_FrameCounter.Text = "0";
            // 
            // L_ProcessedCounter
            // 
            this.L_ProcessedCounter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.L_ProcessedCounter.AutoSize = true;
            this.L_ProcessedCounter.BackColor = System.Drawing.SystemColors.Window;
            this.L_ProcessedCounter.Location = new System.Drawing.Point(254, 9);
            this.L_ProcessedCounter.Name = "L_ProcessedCounter";
            this.L_ProcessedCounter.Size = new System.Drawing.Size(16, 17);
            this.L_ProcessedCounter.TabIndex = 1;
            this.L_ProcessedCounter.Text = "0";
            // 
            // P_Settings
            // 
            this.P_Settings.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.P_Settings.Controls.Add(this.L_MinSize);
            this.P_Settings.Controls.Add(this.L_Filter);
            this.P_Settings.Controls.Add(this.UD_Filter);
            this.P_Settings.Controls.Add(this.UD_MinSize);
            this.P_Settings.Controls.Add(this.CB_VFlip);
            this.P_Settings.Controls.Add(this.CB_HFlip);
            this.P_Settings.Location = new System.Drawing.Point(129, 195);
            this.P_Settings.Name = "P_Settings";
            this.P_Settings.Size = new System.Drawing.Size(151, 55);
            this.P_Settings.TabIndex = 2;
            // 
            // L_MinSize
            // 
            this.L_MinSize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.L_MinSize.AutoSize = true;
            this.L_MinSize.BackColor = System.Drawing.SystemColors.Window;
            this.L_MinSize.Location = new System.Drawing.Point(5, 4);
            this.L_MinSize.Name = "L_MinSize";
            this.L_MinSize.Size = new System.Drawing.Size(35, 17);
            this.L_MinSize.TabIndex = 5;
            this.L_MinSize.Text = "Size";
            // 
            // L_Filter
            // 
            this.L_Filter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.L_Filter.AutoSize = true;
            this.L_Filter.BackColor = System.Drawing.SystemColors.Window;
            this.L_Filter.Location = new System.Drawing.Point(5, 31);
            this.L_Filter.Name = "L_Filter";
            this.L_Filter.Size = new System.Drawing.Size(39, 17);
            this.L_Filter.TabIndex = 4;
            this.L_Filter.Text = "Filter";
            // 
            // UD_Filter
            // 
            this.UD_Filter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.UD_Filter.Location = new System.Drawing.Point(50, 30);
            this.UD_Filter.Name = "UD_Filter";
            this.UD_Filter.Size = new System.Drawing.Size(44, 22);
            this.UD_Filter.TabIndex = 3;
            this.UD_Filter.ValueChanged += new System.EventHandler(this.UD_Filter_ValueChanged);
            // 
            // UD_MinSize
            // 
            this.UD_MinSize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.UD_MinSize.Location = new System.Drawing.Point(50, 3);
            this.UD_MinSize.Name = "UD_MinSize";
            this.UD_MinSize.Size = new System.Drawing.Size(44, 22);
            this.UD_MinSize.TabIndex = 2;
            this.UD_MinSize.ValueChanged += new System.EventHandler(this.UD_MinSize_ValueChanged);
            // 
            // CB_VFlip
            // 
            this.CB_VFlip.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CB_VFlip.AutoSize = true;
            this.CB_VFlip.BackColor = System.Drawing.SystemColors.Window;
            this.CB_VFlip.Location = new System.Drawing.Point(100, 30);
            this.CB_VFlip.Name = "CB_VFlip";
            this.CB_VFlip.Size = new System.Drawing.Size(47, 21);
            this.CB_VFlip.TabIndex = 1;
            this.CB_VFlip.Text = "VF";
            this.CB_VFlip.UseVisualStyleBackColor = false;
            this.CB_VFlip.CheckedChanged += new System.EventHandler(this.CB_VFlip_CheckedChanged);
            // 
            // CB_HFlip
            // 
            this.CB_HFlip.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CB_HFlip.AutoSize = true;
            this.CB_HFlip.BackColor = System.Drawing.SystemColors.Window;
            this.CB_HFlip.Location = new System.Drawing.Point(100, 3);
            this.CB_HFlip.Name = "CB_HFlip";
            this.CB_HFlip.Size = new System.Drawing.Size(48, 21);
            this.CB_HFlip.TabIndex = 0;
            this.CB_HFlip.Text = "HF";
            this.CB_HFlip.UseVisualStyleBackColor = false;
            this.CB_HFlip.CheckedChanged += new System.EventHandler(this.CB_HFlip_CheckedChanged);
            // 
            // I_FrameImage
            // 
            this.I_FrameImage.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.I_FrameImage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.I_FrameImage.Location = new System.Drawing.Point(0, 0);
            this.I_FrameImage.Name = "I_FrameImage";
            this.I_FrameImage.Size = new System.Drawing.Size(282, 253);
            this.I_FrameImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.I_FrameImage.TabIndex = 3;
            this.I_FrameImage.TabStop = false;
            this.I_FrameImage.MouseClick += new System.Windows.Forms.MouseEventHandler(this.I_FrameImage_MouseClick);
            // 
            // MainView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ScrollBar;
            this.ClientSize = new System.Drawing.Size(282, 253);
            this.Controls.Add(this.P_Settings);
            this.Controls.Add(this.L_ProcessedCounter);
            this.Controls.Add(this.L_FrameCounter);
            this.Controls.Add(this.I_FrameImage);
            this.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.KeyPreview = true;
            this.Name = "MainView";
            this.P_Settings.ResumeLayout(false);
            this.P_Settings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.UD_Filter)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.UD_MinSize)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.I_FrameImage)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private Label L_FrameCounter;
        private Label L_ProcessedCounter;
        private Panel P_Settings;
        private Label L_MinSize;
        private Label L_Filter;
        private NumericUpDown UD_Filter;
        private NumericUpDown UD_MinSize;
        private CheckBox CB_VFlip;
        private CheckBox CB_HFlip;
        private PictureBox I_FrameImage;
        #endregion
    }
}
