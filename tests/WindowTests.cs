/*
 * Runs the main window in its own message loop on picture files made under the test root and
 * checks each job through the form's controls and the files on disk. Handlers are raised by name,
 * and the tests wait on node texts, where "(n)" is the keyword count, and on the files' keywords.
 * Dispose closes the window and puts back the PATH that RecordExplorerCalls changed.
 * StartWithAFolderFirst and Select keep one selection per test, so a late detail load cannot
 * replace the tags under check.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MibeTec.App.Win;
using MibeTec.App.Win.Classes;
using MibeTec.App.Win.Classes.Image;
using MibeTec.App.Win.components;
using MibeTec.App.Win.Shared;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs of the main window, run in its own message loop on picture files made here.
    /// </summary>
    public partial class WindowTests : AppTest
    {
        /// <summary>
        /// Kept so Dispose can close the window the test started.
        /// </summary>
        private FormRunner _runner;

        private FormRunner Start()
        {
            _runner = new FormRunner();
            return _runner;
        }

        /// <summary>
        /// PATH as it was before RecordExplorerCalls; null when the test never changed it.
        /// </summary>
        private string _path;

        public override void Dispose()
        {
            // The window goes first, so nothing it starts runs with the changed PATH after it is
            // put back.
            _runner?.Dispose();
            if (_path != null)
            {
                Environment.SetEnvironmentVariable("PATH", _path);
            }
            base.Dispose();
        }

        /// <summary>
        /// Puts an explorer.exe first on PATH that writes what it was asked to show into the returned file
        /// (through a rename, so that the file never stands there empty).
        /// </summary>
        private string RecordExplorerCalls()
        {
            var record = Path.Combine(Root, "explorer.txt");
            var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
            // A shell script under that name runs through its first line once it is executable.
            // "$*" joins all arguments with spaces, so "/select, " and a path become one line.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\nprintf '%s\\n' \"$*\" > " + record + ".new && mv " + record + ".new " + record + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            _path = Environment.GetEnvironmentVariable("PATH");
            // The script's folder goes before the rest of PATH, joined with ':', so it is found
            // ahead of any other explorer.exe.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + _path);
            return record;
        }

        private static string WaitForFile(string file) =>
            FormRunner.WaitForValue(() => File.Exists(file) ? File.ReadAllText(file).Trim() : null, Path.GetFileName(file));

        private KeywordLabel[] KeywordLabels(FormRunner app) => app.Ui(() =>
            app.Get<Panel>("panKeywordHolder").Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<KeywordLabel>()).ToArray());

        /// <summary>
        /// Starts the window with an empty folder first in the picture folder. The tree selects its top node by
        /// itself when it gets the focus; on an image, that would start a load of its details that could end
        /// after the one that Select starts and replace its tags.
        /// </summary>
        private FormRunner StartWithAFolderFirst()
        {
            // Folders sort above images, so this empty folder becomes the top node.
            Directory.CreateDirectory(Path.Combine(Pictures, "albums"));
            return Start();
        }

        /// <summary>Selects an image once its keywords are read (so that only this selection loads its details) and waits for them.</summary>
        private void Select(FormRunner app, string nodeText, int keywordCount)
        {
            app.WaitFor(() => app.Node(nodeText) != null, "the tree");
            var node = app.Node(nodeText);
            app.Ui(() => app.Get<TreeView>("treImages").SelectedNode = node);
            // The preview's Tag must hold this node's Name, the full path, so a preview left from
            // another image does not count.
            app.WaitFor(() => (string)app.Get<PictureBox>("picImageDisplay").Tag == node.Name &&
                app.Get<PictureBox>("picImageDisplay").Image != null && KeywordLabels(app).Length == keywordCount + 1, "the preview");
        }

        /// <summary>Clicks a tag's X or + button, or with "OnMouseEnter" moves the pointer onto it.</summary>
        private static void Click(FormRunner app, KeywordLabel label, string raise = "OnClick") => app.Ui(() => typeof(Control)
            .GetMethod(raise, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(label.Controls[1], new object[] { EventArgs.Empty }));

        [Fact]
        public void Start_BuildsTheTreeReadsKeywordsAndSavesTheCache()
        {
            // Set before the window starts, because its title includes the version.
            Globals.AppVersion = "2.5.0.0";
            MakeImage("beach.jpg", keywords: new[] { "sea", "sand" });
            MakeImage("trips/tree.jpg");
            // A file that is not an image gets no node.
            File.WriteAllText(Path.Combine(Pictures, "notes.txt"), "not an image");

            var app = Start();

            app.WaitFor(() => app.Node("beach.jpg (2)") != null && app.Node("tree.jpg (0)") != null, "keywords read");
            Assert.Equal("MibeTec AI v2.5.0.0", app.Ui(() => app.Form.Text));
            var roots = app.Ui(() => app.Get<TreeView>("treImages").Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
            // Root folders come before images, and the text file is left out.
            Assert.Equal(new[] { "trips", "beach.jpg (2)" }, roots);
            // A node's Tag holds its keywords joined by semicolons.
            Assert.Equal("sea;sand", app.Ui(() => app.Node("beach.jpg (2)").Tag));
            // The tree cache is named after a hash of the picture folder's path.
            app.WaitFor(() => File.Exists(Globals.AppConfigPath + "/" + Processing.GetHashString(Pictures)), "the tree cache");
        }

        [Fact]
        public void ChooseFolder_TypedPathShowsItsImages_MissingPathSaysSo()
        {
            var other = Directory.CreateDirectory(Path.Combine(Root, "other")).FullName;
            MakeImage("../other/dog.jpg", keywords: "dog");
            var app = Start();
            var box = app.Get<TextBox>("txtImageDirectory");

            // The trailing space is trimmed, and a carriage-return key press submits the path.
            app.Ui(() => box.Text = other + " ");
            app.Raise("txtImageDirectory_KeyPress", box, new KeyPressEventArgs('\r'));
            app.WaitFor(() => app.Node("dog.jpg (1)") != null, "the typed folder");

            var missing = Path.Combine(Root, "missing");
            app.Ui(() => box.Text = missing);
            app.Raise("txtImageDirectory_KeyPress", box, new KeyPressEventArgs('\r'));
            Assert.Equal("Directory " + missing + " does not exist or is unable to be located!", app.AnswerMessageBox(DialogResult.OK));
        }

        [Fact]
        public void RefreshFolder_NewItemsOnlyKeepsTheTree_OtherwiseRebuildsIt()
        {
            var first = MakeImage("first.jpg", keywords: "one");
            var app = Start();
            app.WaitFor(() => app.Node("first.jpg (1)") != null, "the tree");
            var firstNode = app.Node("first.jpg (1)");

            MakeImage("second.jpg", keywords: new[] { "a", "b" });
            // Still queued from another folder, so it has no node in this tree.
            Queue.Add(MakeImage("../elsewhere/left.jpg"), Queue.ProcessingType.Keywords);
            // With new items only, existing node objects stay as they were, and the item queued
            // from another folder is still worked off.
            app.Raise("btnRefreshFolder_Click", null, EventArgs.Empty);
            app.WaitFor(() => app.Node("second.jpg (2)") != null && Queue.GetActiveItemCount() == 0, "the new image");
            Assert.Same(firstNode, app.Node("first.jpg (1)"));

            File.Delete(first);
            // Unchecked, refresh rebuilds the tree, so the deleted file's node goes.
            app.Ui(() => app.Get<CheckBox>("chkGetNewItems").Checked = false);
            app.Raise("btnRefreshFolder_Click", null, EventArgs.Empty);
            app.WaitFor(() => app.Node("first.jpg (1)") == null && app.Node("second.jpg (2)") != null, "the rebuilt tree");
        }

        [Fact]
        public void SelectImage_ShowsPreviewTitleAndOneTagPerKeyword()
        {
            var file = MakeImage("beach.jpg", keywords: new[] { "sea", "sand" });
            // A title is written into the file before the window starts, so the selection must
            // show it.
            Processing.SaveKeywordsToFileAsync(Globals.ExifToolPath,
                new MibeTec.App.Win.Shared.Processed.Image(file, KeywordsOf(file)) { Title = "Beach: day" }).Wait();
            MakeImage("dune.jpg", keywords: "sand");
            var app = StartWithAFolderFirst();

            Select(app, "beach.jpg (2)", 2);

            Assert.Equal("Beach: day", app.Ui(() => app.Get<Label>("lblImageTitle").Text));
            // Tags are sorted by text, and the add button comes last with no text.
            Assert.Equal(new[] { "sand", "sea", "" }, app.Ui(() => KeywordLabels(app).Select(k => k.Text).ToArray()));
            Assert.True(app.Ui(() => KeywordLabels(app).Last().IsAddButton));

            var tags = app.Ui(() => app.Get<Panel>("panKeywordHolder").Controls[0]);
            var preview = app.Ui(() => app.Get<PictureBox>("picImageDisplay").Image);
            // Choosing another image disposes the old tag panel and the old preview, whose Width
            // then throws.
            Select(app, "dune.jpg (1)", 1);
            Assert.True(app.Ui(() => tags.IsDisposed));
            Assert.Throws<ArgumentException>(() => preview.Width);
        }

        [Fact]
        public void AddKeyword_WritesTheFile_RefusesADuplicate_IgnoresAnEmptyBox()
        {
            var file = MakeImage("beach.jpg", keywords: "sea");
            var app = StartWithAFolderFirst();
            Select(app, "beach.jpg (1)", 1);

            // The box opens inside the first tag panel.
            TextBox KeywordBox() => app.Ui(() => app.Get<Panel>("panKeywordHolder").Controls[0].Controls.OfType<TextBox>().Single());

            Click(app, KeywordLabels(app).Last());
            var box = KeywordBox();
            app.Ui(() => box.Text = " dune ");
            // " dune " is stored as "dune" after the existing keyword.
            app.Raise("TextBox_KeyDown", box, new KeyEventArgs(Keys.Enter));
            WaitForKeywords(file, "sea", "dune");
            app.WaitFor(() => app.Node("beach.jpg (2)") != null, "the new count");

            box = KeywordBox();
            app.Ui(() => box.Text = "sea");
            app.Raise("TextBox_KeyDown", box, new KeyEventArgs(Keys.Enter));
            // A keyword the image already has is refused with a message, and nothing is written.
            Assert.Equal("Keyword already exists on image.", app.AnswerMessageBox(DialogResult.OK));

            app.Ui(() => box.Text = "  ");
            // A blank box closes when it loses focus, and the file keeps both keywords.
            app.Raise("TextBox_Leave", box, EventArgs.Empty);
            app.WaitFor(() => box.IsDisposed, "the box to close");
            Assert.Equal(new[] { "sea", "dune" }, KeywordsOf(file));

            // On a keyword tag, the same button removes it from the file.
            Click(app, KeywordLabels(app).Single(k => k.Text == "dune"));
            WaitForKeywords(file, "sea");
        }

        [Fact]
        public void RemoveKeyword_FromTheFile_AndWithShiftFromEveryImage()
        {
            var beach = MakeImage("beach.jpg", keywords: new[] { "sea", "sand", "sun" });
            var dune = MakeImage("dune.jpg", keywords: new[] { "sand", "sun" });
            var tall = MakeImage("tall.jpg", keywords: "sand");
            var app = StartWithAFolderFirst();
            app.WaitFor(() => app.Node("beach.jpg (3)") != null && app.Node("dune.jpg (2)") != null && app.Node("tall.jpg (1)") != null, "the tree");
            Select(app, "beach.jpg (3)", 3);

            var sea = KeywordLabels(app).First(k => k.Text == "sea");
            // The pointer enters first, as it would before a real click; after the click, the
            // label's shift-key timer must not be running.
            Click(app, sea, "OnMouseEnter");
            Click(app, sea);
            WaitForKeywords(beach, "sand", "sun");
            Assert.False(app.Ui(() => ((Timer)typeof(KeywordLabel).GetField("_shiftKeyTimer",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(sea)).Enabled));
            app.WaitFor(() => app.Node("beach.jpg (2)") != null, "the new count");

            // Only the sender's text is used: that keyword is removed from every image in the
            // tree.
            app.Raise("KeywordLabel_ShiftClickPerformed", new Label { Text = "sand" }, EventArgs.Empty);
            WaitForKeywords(beach, "sun");
            WaitForKeywords(dune, "sun");
            WaitForKeywords(tall);
            app.WaitFor(() => app.Node("beach.jpg (1)") != null && app.Node("dune.jpg (1)") != null && app.Node("tall.jpg (0)") != null, "the three counts");
        }

        [Fact]
        public void FolderMenu_RemoveAllData_EndsInAFolderOfManyNonEmptySubFolders()
        {
            // Three levels of folders in each: a folder that kept its slot while waiting for its
            // children's slots would leave every slot held by a waiting folder.
            for (var i = 0; i < 60; i++)
            {
                // Sixty folders, each three levels deep, with one image beside them.
                Directory.CreateDirectory(Path.Combine(Pictures, "many", "d" + i, "e", "f", "g"));
            }
            var last = MakeImage("many/zz.jpg", keywords: "last");
            var app = Start();
            app.WaitFor(() => app.Node("zz.jpg (1)") != null, "the tree");
            app.Ui(() => app.Get<TreeView>("treImages").SelectedNode = app.Node("many"));

            app.Raise("RemoveKeywordsFromAllNodesAsync", null, EventArgs.Empty);

            WaitForKeywords(last);
        }

        [Fact]
        public void GetImageCount_CountsOnlyUnreadImagesAndReadsThem()
        {
            MakeImage("read.jpg", keywords: "sea");
            MakeImage("also_read.jpg", keywords: "sky");
            MakeImage("unread.jpg", keywords: new[] { "sand", "sun" });
            var app = Start();
            app.WaitFor(() => app.Node("read.jpg (1)") != null && app.Node("also_read.jpg (1)") != null && app.Node("unread.jpg (2)") != null, "the tree");
            var unread = app.Node("unread.jpg (2)");
            app.Ui(() =>
            {
                // The node is made to look unread: "(?)" in place of a count and no Tag. Only such
                // nodes are counted and then read.
                unread.Text = "unread.jpg (?)";
                unread.Tag = null;
            });

            app.Raise("btnGetImageCount_Click", null, EventArgs.Empty);

            Assert.Equal("You have 1 images that need their keywords read.  Do you want to do that now?", app.AnswerMessageBox(DialogResult.Yes));
            app.WaitFor(() => unread.Text == "unread.jpg (2)" && (string)unread.Tag == "sand;sun", "the node to be read");
        }

        [Fact]
        public void StatusLight_FlashesWhileWorkRuns_CancelClearsTheQueue_DoubleClickEnablesButtons()
        {
            var app = Start();
            app.WaitFor(() => app.Get<Label>("lblFileCount").Text == "All files Processed", "the first reading");
            Queue.Add(Path.Combine(Pictures, "a.jpg"), Queue.ProcessingType.Details);
            // One item waits and one is set to Processing; the Tag of the status light names the
            // picture shown.
            Queue.Add(Path.Combine(Pictures, "b.jpg"), Queue.ProcessingType.Details).State =
                MibeTec.App.Win.Shared.Processed.ImageProcessingState.Processing;
            var light = app.Get<PictureBox>("picStatusLight");

            // Each tick swaps the light between green and red while work is queued and writes the
            // counts to the label.
            app.Raise("timFlasher_Tick", null, EventArgs.Empty);
            app.WaitFor(() => light.Tag as string == "bullet_ball_glass_green.png", "the green light");
            app.Raise("timFlasher_Tick", null, EventArgs.Empty);
            app.WaitFor(() => light.Tag as string == "bullet_ball_glass_red.png", "the red light");
            Assert.Equal("To be Processed 1 Processing 1 UI items 0", app.Ui(() => app.Get<Label>("lblFileCount").Text));
            Assert.NotNull(app.Ui(() => light.Image));

            // Cancel empties the queue, and the next tick reports everything processed.
            app.Raise("btnCancelQue_Click", null, EventArgs.Empty);
            app.Raise("timFlasher_Tick", null, EventArgs.Empty);
            app.WaitFor(() => app.Get<Label>("lblFileCount").Text == "All files Processed", "the queue to empty");
            Assert.Equal(0, Queue.GetUnprocessedItemCount() + Queue.GetActiveItemCount());

            app.Ui(() => app.Get<Button>("btnProcessAllImages").Enabled = false);
            // Double-clicking the light enables the buttons again.
            app.Raise("picStatusLight_DoubleClick", null, EventArgs.Empty);
            app.WaitFor(() => app.Get<Button>("btnProcessAllImages").Enabled && app.Get<Button>("btnGetImageCount").Enabled, "the buttons");
        }

        [Fact]
        public void MoreInfo_ShowsTheImageAndAddsAKeywordToTheFile()
        {
            var file = MakeImage("beach.jpg", keywords: "sea");
            var app = StartWithAFolderFirst();
            Select(app, "beach.jpg (1)", 1);

            app.Raise("btnMoreImageDetails_Click", null, EventArgs.Empty);
            var dialog = app.OpenDialog(f => f is FrmImageDetails);
            var list = app.Ui(() => dialog.Controls[0].Controls.OfType<ListBox>().Single());
            var box = app.Ui(() => dialog.Controls[0].Controls.OfType<TextBox>().Single());
            Assert.Equal(new[] { "sea" }, app.Ui(() => list.Items.Cast<string>().ToArray()));

            app.Ui(() => box.Text = "wave");
            // The handler is private, so it is invoked by reflection as if Enter were pressed in
            // the dialog's box.
            app.Post(() => typeof(FrmImageDetails).GetMethod("txtNewKeyword_KeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(dialog, new object[] { box, new KeyEventArgs(Keys.Enter) }));
            app.WaitFor(() => list.Items.Count == 2, "the new keyword");
            WaitForKeywords(file, "sea", "wave");
            // Closing with OK makes the main window show the new count and the new tag.
            app.Ui(() => dialog.DialogResult = DialogResult.OK);
            app.WaitFor(() => app.Node("beach.jpg (2)") != null && KeywordLabels(app).Any(k => k.Text == "wave"), "the new keyword in the main window");
        }

        [Fact]
        public void DoubleClickPreview_AsksTheFileManagerToShowTheFile()
        {
            var file = MakeImage("beach.jpg", keywords: "sea");
            var record = RecordExplorerCalls();
            // The saved folder does not exist, so the window opens with no image shown.
            Settings.SetSetting(ConfigItems.Path, Path.Combine(Root, "missing"));
            var app = StartWithAFolderFirst();
            // No folder is open yet, so no image has been shown.
            app.Ui(() => typeof(FrmMain).GetMethod("picImageDisplay_DoubleClick", System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance).Invoke(app.Form, new object[] { null, EventArgs.Empty }));
            var box = app.Get<TextBox>("txtImageDirectory");
            app.Ui(() => box.Text = Pictures);
            app.Raise("txtImageDirectory_KeyPress", box, new KeyPressEventArgs('\r'));
            Select(app, "beach.jpg (1)", 1);

            // With an image shown, the file manager is asked to select that file.
            app.Raise("picImageDisplay_DoubleClick", null, EventArgs.Empty);
            Assert.Equal("/select, " + file, WaitForFile(record));
        }

        [Fact]
        public void Closing_OffersToDeleteOldPreviewsOnceTheyReachOneGigabyte()
        {
            var old = Path.Combine(Globals.AppCachePath, "old");
            var recent = Path.Combine(Globals.AppCachePath, "recent");
            using (var stream = File.Create(old))
            {
                // One file of one gigabyte, last used four months ago, and one small recent file.
                stream.SetLength(1L << 30);
            }
            File.WriteAllText(recent, "preview");
            File.SetLastAccessTime(old, DateTime.Now.AddMonths(-4));
            var app = Start();

            app.Post(() => app.Form.Close());

            // Closing offers to clear the cache once it reaches that size; Yes deletes only the
            // old file.
            Assert.Equal("Did you want to clear your cache of 1 GB?", app.AnswerMessageBox(DialogResult.Yes));
            FormRunner.WaitForValue(() => File.Exists(old) ? null : "", "the old preview to go");
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void NextStart_LoadsTheSavedTreeInsteadOfRebuildingIt()
        {
            MakeImage("beach.jpg", keywords: "sea");
            using (var first = new FormRunner())
            {
                first.WaitFor(() => first.Node("beach.jpg (1)") != null, "the tree");
                first.WaitFor(() => File.Exists(Globals.AppConfigPath + "/" + Processing.GetHashString(Pictures)), "the tree cache");
            }
            // Made after the cache was saved, so a rebuilt tree would show it and the loaded one
            // does not.
            MakeImage("later.jpg");

            var app = Start();

            app.WaitFor(() => app.Get<TreeView>("treImages").Nodes.Count > 0, "the tree");
            Assert.Equal(new[] { "beach.jpg (1)" }, app.Ui(() => app.Get<TreeView>("treImages").Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray()));
        }
    }
}
