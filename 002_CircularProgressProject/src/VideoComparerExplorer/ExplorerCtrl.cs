/*
 * Empty UserControl that sets only font-based scaling and a name and adds no child controls. On
 * disposal it runs cleanup on the container, when one exists, before base disposal, the same
 * pattern as the other controls here.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VideoComparerExplorer
{
    public class ExplorerCtrl : UserControl
    {
        private System.ComponentModel.Container components;

        public ExplorerCtrl()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "ExplorerCtrl";
            this.ResumeLayout(false);
        }

        void cleanup()
        {
            if (components != null) components.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    cleanup();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
