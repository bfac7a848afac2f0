namespace QualityGatesAPIs
{
    partial class QlikViewAPI
    {
        private AxQlikOCXLib.AxQlikOCX axQlikOCX1;

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(QlikViewAPI));
            this.axQlikOCX1 = new AxQlikOCXLib.AxQlikOCX();
            ((System.ComponentModel.ISupportInitialize)(this.axQlikOCX1)).BeginInit();
            this.SuspendLayout();
            // 
            // axQlikOCX1
            // 
            this.axQlikOCX1.Enabled = true;
            this.axQlikOCX1.Location = new System.Drawing.Point(13, 24);
            this.axQlikOCX1.Name = "axQlikOCX1";
            this.axQlikOCX1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axQlikOCX1.OcxState")));
            this.axQlikOCX1.Size = new System.Drawing.Size(100, 50);
            this.axQlikOCX1.TabIndex = 0;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Controls.Add(this.axQlikOCX1);
            this.Name = "Form1";
            this.Text = "Form1";
            ((System.ComponentModel.ISupportInitialize)(this.axQlikOCX1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
