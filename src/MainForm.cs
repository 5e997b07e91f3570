/*
 * A window that loads two files, a source and a target, each from a path and a hex ID, into `save`
 * objects, then dumps a loaded face to text, copies the source face into the target, or resets the
 * target face. The two fields hold the last object each Load button built. The Dump, Copy and
 * Reset buttons do nothing while the field they need is still null, so Load must be clicked first.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace FO4FaceRipper
{
    public partial class MainForm : Form
    {
        save source;
        save target;

        public MainForm()
        {
            InitializeComponent();
        }

        private string browse(string path)
        {
            // If the dialog is cancelled, the box keeps its old path instead of being cleared.
            if (openFileDialog.ShowDialog() == DialogResult.OK) return openFileDialog.FileName;
            return path;
        }

        private save load(TextBox path, TextBox id)
        {
            uint x; // an ID that isn't hex stays 0, which save calls a bad ID
            // `HexNumber` takes bare hex digits, so "7" gives 7 and "01000800" gives 0x01000800,
            // while "0x7" fails to parse.
            uint.TryParse(id.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out x);
            return new save(path.Text, x);
        }

        private void sourceBrowse_Click(object sender, EventArgs e) { sourcePath.Text = browse(sourcePath.Text); }

        private void targetBrowse_Click(object sender, EventArgs e) { targetPath.Text = browse(targetPath.Text); }

        private void sourceLoad_Click(object sender, EventArgs e) { source = load(sourcePath, sourceId); }

        private void targetLoad_Click(object sender, EventArgs e) { target = load(targetPath, targetId); }

        /// <summary>
        /// Nothing happens before sourceLoad has set `source`.
        /// </summary>
        private void sourceDump_Click(object sender, EventArgs e) { if (source != null) source.outputFaceTXT(); }

        private void targetDump_Click(object sender, EventArgs e) { if (target != null) target.outputFaceTXT(); }

        /// <summary>
        /// Both rows must have been loaded. Only `target` is asked to write, with `source` passed
        /// as the donor.
        /// </summary>
        private void copyFace_Click(object sender, EventArgs e) { if (source != null && target != null) target.copyFace(source); }

        private void resetFace_Click(object sender, EventArgs e) { if (target != null) target.resetFace(); }
    }
}
