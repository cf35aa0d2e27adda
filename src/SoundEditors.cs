/*
 * Two file-name editors for the property grid. One picks a wav file and plays each file the user
 * accepts. The other picks a log file that may not exist yet and shows its own dialog.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;

namespace VirtualV1
{
    class WavFileNameEditor : System.Windows.Forms.Design.FileNameEditor
    {
        private Sound previewSound = new Sound();

        protected override void InitializeDialog(OpenFileDialog openFileDialog)
        {
            openFileDialog.Filter = "wav files (*.wav)|*.wav";
            openFileDialog.Title = "Browse for a wav file";
            openFileDialog.CheckFileExists = true;
            openFileDialog.Multiselect = false;
            openFileDialog.ValidateNames = true;
            // FileOk fires when the user accepts a file, so the preview plays at that moment,
            // before the dialog hands back the name.
            openFileDialog.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialog_FileOk);
            openFileDialog.DereferenceLinks = true;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // Adds nothing to the base editor, which shows the dialog that InitializeDialog
            // prepares.
            return base.EditValue(context, provider, value);
        }

        private void openFileDialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            OpenFileDialog fileDialog = sender as OpenFileDialog;
            if (fileDialog != null)
            {
                // One sound plays every preview, at full volume, so each new file releases the
                // last one's buffer.
                previewSound.FileName = fileDialog.FileName;
                previewSound.Play(1.0f, 1.0f, false);
            }
        }
    }

    class CreateFileNameEditor : System.Windows.Forms.Design.FileNameEditor
    {
        protected override void InitializeDialog(OpenFileDialog openFileDialog)
        {
            // With CheckFileExists off, a new log file name can be typed, while CheckPathExists
            // still requires its folder to exist.
            openFileDialog.CheckFileExists = false;
            openFileDialog.Multiselect = false;
            openFileDialog.ValidateNames = true;
            openFileDialog.Title = "Create / Open a log file";
            openFileDialog.DereferenceLinks = true;
            openFileDialog.CheckPathExists = true;
            openFileDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
        }

        /// <summary>
        /// Shows the dialog that InitializeDialog sets up, as FileNameEditor does; Mono's
        /// FileNameEditor leaves EditValue unimplemented.
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            InitializeDialog(openFileDialog);
            // A non-string value opens the dialog with no name filled in. Cancel returns the value
            // unchanged.
            openFileDialog.FileName = value as string;
            if (openFileDialog.ShowDialog() == DialogResult.OK)
                return openFileDialog.FileName;
            return value;
        }
    }
    
}
