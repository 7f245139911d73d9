using System;
using System.Windows.Forms;

namespace SWSPDWN
{
    /// <summary>
    /// The progress window: one status strip per download above the command panel.
    /// </summary>
    partial class frmProgress : Form
    {
        public frmProgress()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Add a strip for one download; Program finds its parts by the names given here.
        /// </summary>
        /// <param name="id">ID of the download</param>
        /// <param name="fileName">name of the file downloaded</param>
        /// <param name="destination">where the file is saved</param>
        /// <returns>the strip added to the form</returns>
        public StatusStrip CreateStrip(int id, string fileName, string destination)
        {
            StatusStrip strip = new StatusStrip();
            strip.Name = "STRIP" + id.ToString();
            strip.Dock = DockStyle.Top;
            strip.SizingGrip = false;
            strip.Items.Add(new ToolStripStatusLabel(fileName) { Name = "FILE_LAB" + id.ToString() });
            strip.Items.Add(new ToolStripProgressBar() { Name = "PB" + id.ToString() });
            strip.Items.Add(new ToolStripStatusLabel() { Name = "BYTES_LAB" + id.ToString() });
            strip.Items.Add(new ToolStripStatusLabel(destination) { Name = "DEST_LAB" + id.ToString(), Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft });

            // Brought to the front so it docks below the strips before it and above panCommands.
            Controls.Add(strip);
            strip.BringToFront();

            return strip;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Closing runs Program's prompt, which decides whether the downloads stop.
            Close();
        }
    }
}
