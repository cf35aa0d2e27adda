/*
 * A dialog that shows an ILoadSave object in a property grid. Save writes the object out and Reset
 * reloads it. Closing the form reloads the object too, so unsaved edits are dropped from the
 * shared object.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace VirtualV1
{
	public class OptionsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PropertyGrid propertyGrid;
		private System.Windows.Forms.Button saveButton;
		private System.Windows.Forms.Button resetButton;
		private System.Windows.Forms.Panel buttonPanel;
		/// <summary>
		/// gridPanel's 40-pixel bottom padding equals buttonPanel's height, which keeps the grid's
		/// last rows clear of the docked buttons.
		/// </summary>
		private System.Windows.Forms.Panel gridPanel;
		
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		public OptionsForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Mono scales the property grid's inner view twice, which pushes its scroll bar and
			// editor buttons out of sight; the form keeps its designed size instead.
			AutoScale = false;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{            
            // This runs before base disposal, while the grid still holds the object, because
            // OptionsObject reads it back from the grid.
            if (OptionsObject != null)
            {
                OptionsObject.Load();
            }			

            if(disposing && components != null)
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
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(OptionsForm));
            this.propertyGrid = new System.Windows.Forms.PropertyGrid();
            this.buttonPanel = new System.Windows.Forms.Panel();
            this.saveButton = new System.Windows.Forms.Button();
            this.resetButton = new System.Windows.Forms.Button();
            this.gridPanel = new System.Windows.Forms.Panel();
            this.buttonPanel.SuspendLayout();
            this.gridPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // propertyGrid
            // 
            this.propertyGrid.CommandsVisibleIfAvailable = true;
            this.propertyGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propertyGrid.LargeButtons = false;
            this.propertyGrid.LineColor = System.Drawing.SystemColors.ScrollBar;
            this.propertyGrid.Location = new System.Drawing.Point(0, 0);
            this.propertyGrid.Name = "propertyGrid";
            this.propertyGrid.Size = new System.Drawing.Size(328, 341);
            this.propertyGrid.TabIndex = 0;
            this.propertyGrid.Text = "propertyGrid";
            this.propertyGrid.ToolbarVisible = false;
            this.propertyGrid.ViewBackColor = System.Drawing.SystemColors.Window;
            this.propertyGrid.ViewForeColor = System.Drawing.SystemColors.WindowText;
            // 
            // buttonPanel
            // 
            this.buttonPanel.Controls.Add(this.saveButton);
            this.buttonPanel.Controls.Add(this.resetButton);
            this.buttonPanel.DockPadding.All = 9;
            this.buttonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.buttonPanel.Location = new System.Drawing.Point(0, 341);
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.Size = new System.Drawing.Size(328, 40);
            this.buttonPanel.TabIndex = 1;
            // 
            // saveButton
            // 
            this.saveButton.Dock = System.Windows.Forms.DockStyle.Right;
            this.saveButton.Location = new System.Drawing.Point(244, 9);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 22);
            this.saveButton.TabIndex = 0;
            this.saveButton.Text = "Save";
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // resetButton
            // 
            this.resetButton.Dock = System.Windows.Forms.DockStyle.Left;
            this.resetButton.Location = new System.Drawing.Point(9, 9);
            this.resetButton.Name = "resetButton";
            this.resetButton.Size = new System.Drawing.Size(75, 22);
            this.resetButton.TabIndex = 1;
            this.resetButton.Text = "Reset";
            this.resetButton.Click += new System.EventHandler(this.resetButton_Click);
            // 
            // gridPanel
            // 
            this.gridPanel.Controls.Add(this.propertyGrid);
            this.gridPanel.DockPadding.Bottom = 40;
            this.gridPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridPanel.Location = new System.Drawing.Point(0, 0);
            this.gridPanel.Name = "gridPanel";
            this.gridPanel.Size = new System.Drawing.Size(328, 381);
            this.gridPanel.TabIndex = 2;
            // 
            // OptionsForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(328, 381);
            this.Controls.Add(this.buttonPanel);
            this.Controls.Add(this.gridPanel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "OptionsForm";
            this.Text = "OptionsForm";
            this.buttonPanel.ResumeLayout(false);
            this.gridPanel.ResumeLayout(false);
            this.ResumeLayout(false);

		}
        #endregion
        #region Event Handlers
        private void resetButton_Click(object sender, System.EventArgs e)
        {            
            OptionsObject.Load();
            // Assigning the same object again makes the grid rebuild its rows from the values just
            // loaded.
            this.OptionsObject = this.OptionsObject;                                                                                   
        }

        private void saveButton_Click(object sender, System.EventArgs e)
        {
            OptionsObject.Save();
        }

        #endregion
        #region properties

        public ILoadSave OptionsObject
        {
            set 
            {
                propertyGrid.SelectedObject = value;
            }
            get
            {
                // Returns null when nothing is selected or when the selection does not implement
                // ILoadSave.
                return propertyGrid.SelectedObject as ILoadSave;
            }

        }
        #endregion
    }
}
