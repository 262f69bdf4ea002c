/*
 * Shows a fixed-size window whose whole client area is one label holding the program, license and
 * contact text, and clicking that label closes the window. The constructor builds the controls and
 * then fills in the text. If either step throws, it disposes the partly built form before
 * rethrowing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace light {
class AboutDlg : Form {
    public AboutDlg()
    {
        try {
        InitializeComponent();
        // setText has to run after InitializeComponent, because label1 only exists once
        // InitializeComponent has created it.
        setText();
        } catch {
            Dispose(true);
            throw;
        }
    }

    private void InitializeComponent() {
        this.label1 = new Label();

        this.SuspendLayout();

        this.label1.Dock = DockStyle.Fill;
        this.label1.Location = new Point(0, 0);
        this.label1.Name = "label1";
        this.label1.TabIndex = 0;
        this.label1.TextAlign = ContentAlignment.TopLeft;
        this.label1.Font = MyStyle.TextFont;
        this.label1.BackColor = SystemColors.HighlightText;
        this.label1.Click += new EventHandler(label1_Click);

        this.AutoScaleMode = AutoScaleMode.None;
        this.SizeGripStyle = SizeGripStyle.Hide;
        this.ClientSize = new Size(800, 500);
        this.Controls.Add(this.label1);
        this.Icon = Turds.instance_.appicon_ico;
        this.Name = "AboutDlg";
        this.Text = "About Negative Light";
        this.Font = MyStyle.TextFont;

        this.ResumeLayout(false);
    }

    private void label1_Click(object sender, EventArgs e) {
      Close();
    }
    
    void setText() {
      label1.Text = 
"Negative Light - A free program for creating, manipulating, and organizing photographs" +
"\n\n" +
"Copyright (C) 2006-2011  Pat Example" +
"\n\n" +
"The main project page can be found at http://project.example/" +
"\n\n" +
"This program is free software: you can redistribute it and/or modify it under the terms of the GNU General Public License as published by the Free Software Foundation, either version 3 of the License, or (at your option) any later version." +
"\n\n" +
"This program is distributed in the hope that it will be useful, but WITHOUT ANY WARRANTY; without even the implied warranty of MERCHANTABILITY or FITNESS FOR A PARTICULAR PURPOSE.  See the GNU General Public License for more details." +
"\n\n" +
"You should have received a copy of the GNU General Public License along with this program.  If not, see <http://www.gnu.org/licenses/>." +
"\n\n" +
"The author can be reached at: pat@author.example"
;
    }

    private Label label1;
};

}
