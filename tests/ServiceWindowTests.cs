/*
 * Drives the main window's jobs that send pictures to the tagging service and write the answers
 * back into the files. Each test makes pictures, starts the window, waits for the listed tree
 * nodes, picks the processing type, waits for the first pass to end, then raises one handler and
 * waits for the file's keywords. The expected keywords are the words of the file name, then
 * landscape, portrait or square from the picture's width and height (64×48 landscape, 30×60
 * portrait, 50×50 square), then the marker, then any keywords the file had.
 */
using System;
using System.IO;
using System.Windows.Forms;
using MibeTec.App.Win.Classes;
using MibeTec.App.Win.Classes.Image;
using MibeTec.App.Win.Shared;
using Xunit;
using Image = MibeTec.App.Win.Shared.Processed.Image;

namespace Tests
{
    /// <summary>
    /// The jobs that send pictures to the tagging service: the stand-in server that ./run.sh test
    /// starts at MIBETEC_API_URL.
    /// </summary>
    public partial class WindowTests
    {
        /// <summary>
        /// Keyword written with the service's keywords; a file that carries it is skipped by
        /// ProcessNew.
        /// </summary>
        private const string Marker = "MibeTec - AI";

        /// <summary>
        /// Reads the title and description straight from the file, blocking until exiftool answers.
        /// </summary>
        private static Image Details(string file) =>
            Processing.ReadTitleAndDescriptionFromFileAsync(Globals.ExifToolPath, new Image(file, null)).Result;

        private FormRunner StartProcessing(ProcessingType type, params string[] waitForNodes)
        {
            var app = Start();
            // Node texts carry the keyword count in parentheses, so "red_apple.jpg (1)" means the
            // file's single keyword has been read.
            app.WaitFor(() => Array.TrueForAll(waitForNodes, text => app.Node(text) != null), "the tree");
            // The type is chosen before waiting, so the jobs started later use it.
            app.Ui(() => app.Get<ComboBox>("cmbProcessType").SelectedItem = type);
            WaitUntilProcessed(app);
            return app;
        }

        /// <summary>Waits for the status light to say that all work has ended, then clears what it said.</summary>
        private static void WaitUntilProcessed(FormRunner app)
        {
            var label = app.Get<Label>("lblFileCount");
            app.WaitFor(() => label.Text == "All files Processed" && Queue.GetActiveItemCount() == 0, "the status light");
            // Clearing the text makes the next wait need a fresh "All files Processed" instead of
            // passing at once on the old one.
            app.Ui(() => label.Text = "");
        }

        [Fact]
        public void ProcessAll_WritesServiceKeywordsMarkerTitleAndDescription()
        {
            var file = MakeImage("red_apple.jpg", 64, 48, "fruit");
            var app = StartProcessing(ProcessingType.TitleDescriptionAndKeywords, "red_apple.jpg (1)");

            app.Raise("btnProcessAll_Click", null, EventArgs.Empty);

            // The existing "fruit" stays last. The title joins the capitalized service words, and
            // the description lists all four keywords.
            WaitForKeywords(file, "red", "apple", "landscape", Marker, "fruit");
            // Five keywords now, so the node text changes.
            app.WaitFor(() => app.Node("red_apple.jpg (5)") != null, "the new count");
            WaitUntilProcessed(app);
            Assert.Equal("Red Apple Landscape", Details(file).Title);
            Assert.Equal("A picture of red, apple, landscape and fruit.", Details(file).Description);
        }

        [Fact]
        public void ProcessNew_SkipsMarkedFiles_KeywordsTypeWritesNoTitle()
        {
            var fresh = MakeImage("tall_tree.jpg", 30, 60);
            var marked = MakeImage("old_pear.jpg", 40, 40, "pear", Marker);
            var app = StartProcessing(ProcessingType.Keywords, "tall_tree.jpg (0)", "old_pear.jpg (2)");

            app.Raise("btnProcessNew_Click", null, EventArgs.Empty);

            // Only the unmarked file is sent; the Keywords type writes no title, and the marked
            // file keeps exactly its two keywords.
            WaitForKeywords(fresh, "tall", "tree", "portrait", Marker);
            WaitUntilProcessed(app);
            Assert.Null(Details(fresh).Title);
            Assert.Equal(new[] { "pear", Marker }, KeywordsOf(marked));
        }

        [Fact]
        public void FolderMenu_ProcessesTheFolderWritesABlogAndRemovesAllData()
        {
            var file = MakeImage("trip/sunny_beach.jpg", 50, 50, Marker);
            var other = MakeImage("trip/blue_sea.jpg", 80, 40);
            var record = RecordExplorerCalls();
            var app = StartProcessing(ProcessingType.TitleDescriptionAndKeywords, "sunny_beach.jpg (1)", "blue_sea.jpg (0)");
            app.Ui(() => app.Get<TreeView>("treImages").SelectedNode = app.Node("trip"));

            app.Raise("PopupMenu_PopulateAllKeywordsFolder_Click", null, EventArgs.Empty);
            // The file already holding the marker is processed too, and the marker is not written
            // twice.
            WaitForKeywords(file, "sunny", "beach", "square", Marker);
            WaitForKeywords(other, "blue", "sea", "landscape", Marker);
            WaitUntilProcessed(app);

            app.Raise("CreateBlogFromImagesAsync", null, EventArgs.Empty);
            var blog = Path.Combine(Pictures, "trip", "blog.txt");
            // The file manager is asked to select the blog file, whose path is joined with a
            // backslash.
            Assert.Equal("/select, " + Path.Combine(Pictures, "trip") + "\\blog.txt", WaitForFile(record));
            var text = File.ReadAllText(blog);
            // The blog opens with a picture-count heading, then a title line and a description
            // line per picture.
            Assert.StartsWith("# 2 pictures\n", text);
            Assert.Contains("\nBlue Sea Landscape\nA picture of blue, sea and landscape.\n", text);
            Assert.Contains("\nSunny Beach Square\nA picture of sunny, beach and square.\n", text);
            app.WaitFor(() => app.Get<Label>("lblFileCount").Text == "Blog Generated", "the label");

            // Removing all data clears every keyword, the marker included.
            app.Raise("RemoveKeywordsFromAllNodesAsync", null, EventArgs.Empty);
            WaitForKeywords(file);
            WaitForKeywords(other);
        }

        [Fact]
        public void FolderMenu_BlogOfAnEmptyFolderShowsTheServiceError()
        {
            // With no pictures, the service answers Bad Request, and the label shows it.
            Directory.CreateDirectory(Path.Combine(Pictures, "empty"));
            var app = Start();
            app.WaitFor(() => app.Node("empty") != null, "the tree");
            app.Ui(() => app.Get<TreeView>("treImages").SelectedNode = app.Node("empty"));

            app.Raise("CreateBlogFromImagesAsync", null, EventArgs.Empty);

            app.WaitFor(() => app.Get<Label>("lblFileCount").Text == "Error creating blog - Bad Request", "the error");
        }

        [Fact]
        public void ImageMenu_TitleAndDescriptionFromTheFilesKeywords_ThenKeywordsAndRemoveAll()
        {
            var file = MakeImage("dog.jpg", 64, 48, "dog", "park");
            var app = StartProcessing(ProcessingType.Keywords, "dog.jpg (2)");
            app.Ui(() => app.Get<TreeView>("treImages").SelectedNode = app.Node("dog.jpg (2)"));

            // The title and description come from the file's own keywords, "dog" and "park",
            // giving "Dog Park"; only the marker is added.
            app.Raise("PopupMenuPopulateTitleAndDescription_Click", null, EventArgs.Empty);
            WaitForKeywords(file, "dog", "park", Marker);
            WaitUntilProcessed(app);
            Assert.Equal("Dog Park", Details(file).Title);

            app.Raise("PopupMenuPopulateKeywords_Click", null, EventArgs.Empty);
            // Populating keywords then adds the shape word.
            WaitForKeywords(file, "dog", "landscape", Marker, "park");
            WaitUntilProcessed(app);

            // Removing keywords empties the file, and the node's count drops to zero.
            app.Raise("PopupMenuRemoveKeywords_Click", null, EventArgs.Empty);
            WaitForKeywords(file);
            app.WaitFor(() => app.Node("dog.jpg (0)") != null, "the node");
        }

        [Fact]
        public void ImageMenu_ARefusedRequestLeavesTheFileAndMarksTheNode()
        {
            var file = MakeImage("cat.jpg", 64, 48, "cat");
            var app = StartProcessing(ProcessingType.TitleDescriptionAndKeywords, "cat.jpg (1)");
            var node = app.Node("cat.jpg (1)");
            app.Ui(() => app.Get<TreeView>("treImages").SelectedNode = node);
            var key = Globals.ApikeyValue;
            // A wrong key makes the service refuse; the finally puts the real key back so later
            // tests still use it even if the wait fails.
            Globals.ApikeyValue = "wrong key";
            try
            {
                app.Raise("PopupMenuPopulateKeywordsTitleAndDescription_Click", null, EventArgs.Empty);
                app.WaitFor(() => node.ToolTipText == "Unauthorized", "the error on the node");
            }
            finally
            {
                Globals.ApikeyValue = key;
            }

            WaitUntilProcessed(app);
            // A refused request turns the node red and leaves the file's keywords and title as
            // they were.
            Assert.Equal(System.Drawing.Color.Red, app.Ui(() => node.BackColor));
            Assert.Equal(new[] { "cat" }, KeywordsOf(file));
            Assert.Null(Details(file).Title);
        }
    }
}
