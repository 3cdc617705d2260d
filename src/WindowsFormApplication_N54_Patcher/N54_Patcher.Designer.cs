namespace WindowsFormApplication_N54_Patcher
{
    partial class N54_Patcher
    {
        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // N54_Patcher
            // 
            this.ClientSize = new System.Drawing.Size(285, 275);
            this.Name = "N54_Patcher";
            this.Load += new System.EventHandler(this.N54_Patcher_Load);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
