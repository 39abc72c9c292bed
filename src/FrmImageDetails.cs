/*
 * Shows one image's file name, title, description and keywords in a two-column table, and lets the
 * user add keywords. The constructor builds each row through AddRow and fills the list once from
 * the image's keywords. After that, the key handler keeps the image, the list and the file in
 * step.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MibeTec.App.Win.Classes;
using MibeTec.App.Win.Classes.Image;
using Image = MibeTec.App.Win.Shared.Processed.Image;

namespace MibeTec.App.Win
{
    /// <summary>
    /// The image's file name, title, description and keywords. A keyword typed into the box and
    /// entered with Enter is added to the image and written to its file.
    /// </summary>
    public class FrmImageDetails : Form
    {
        /// <summary>
        /// The caller's image object itself, so keywords added here are also on it after the dialog
        /// closes.
        /// </summary>
        private readonly Image _image;
        private readonly ListBox lstKeywords;
        private readonly TextBox txtNewKeyword;

        public FrmImageDetails(Image image)
        {
            _image = image;
            Text = @"Image Details";
            ClientSize = new Size(500, 400);
            StartPosition = FormStartPosition.CenterParent;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddRow(layout, "File", new Label { Text = image.FileName, AutoSize = true });
            AddRow(layout, "Title", new Label { Text = image.Title, AutoSize = true });
            AddRow(layout, "Description", new Label { Text = image.Description, AutoSize = true, MaximumSize = new Size(380, 0) });
            lstKeywords = new ListBox { Dock = DockStyle.Fill, Height = 200 };
            lstKeywords.Items.AddRange(image.Keywords.ToArray());
            AddRow(layout, "Keywords", lstKeywords);
            txtNewKeyword = new TextBox { Dock = DockStyle.Fill };
            txtNewKeyword.KeyDown += txtNewKeyword_KeyDown;
            AddRow(layout, "Add keyword", txtNewKeyword);
            Controls.Add(layout);
        }

        /// <summary>
        /// With two columns, the panel fills cells left to right: the bold caption goes in the
        /// auto-sized first column and the value in the second, which takes the rest of the width.
        /// </summary>
        private static void AddRow(TableLayoutPanel layout, string caption, Control value)
        {
            layout.Controls.Add(new Label { Text = caption, AutoSize = true, Font = new Font(DefaultFont, FontStyle.Bold) });
            layout.Controls.Add(value);
        }

        private async void txtNewKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            var newKeyword = txtNewKeyword.Text.Trim();
            // Only Enter acts; a blank box or a keyword the image already has is ignored. For
            // example, " wave " is trimmed to "wave" before the check.
            if (e.KeyCode != Keys.Enter || newKeyword == "" || _image.Keywords.Contains(newKeyword))
                return;

            _image.Keywords.Add(newKeyword);
            lstKeywords.Items.Add(newKeyword);
            txtNewKeyword.Clear();
            // The image, the list and the box change before the write is awaited, so the list
            // shows the keyword before the file holds it.
            await Processing.SaveKeywordsToFileAsync(Globals.ExifToolPath, _image);
        }
    }
}
