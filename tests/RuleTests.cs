/*
 * Tests the pieces the window's jobs rely on: saved settings, the keyword search in a tree,
 * reading keywords and GPS through exiftool, single-image processing, tag removal and the shared
 * processing queue. Each test works on picture files and settings prepared by the AppTest base.
 * The queue tests show how Add, Update and the state counts relate: an item's state decides which
 * count it falls in, and items set to Complete, Failed or Error drop out of every count.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MibeTec.App.Win;
using MibeTec.App.Win.Classes;
using MibeTec.App.Win.Classes.Image;
using MibeTec.App.Win.Shared;
using MibeTec.App.Win.Shared.Processed;
using Xunit;
using Image = MibeTec.App.Win.Shared.Processed.Image;

namespace Tests
{
    /// <summary>
    /// The settings, the tree search, the metadata reading and the queue that the jobs rest on.
    /// </summary>
    public class RuleTests : AppTest
    {
        [Fact]
        public void Settings_KeepPathPlainAndUserDetailsEncrypted()
        {
            // The user details must not appear in the config JSON as written, while the path is
            // stored as given; both still read back unchanged.
            Settings.SetSetting(ConfigItems.EncryptedUserDetails, "user@example.org");
            Settings.SetSetting(ConfigItems.Path, "/photos/2024");

            var json = File.ReadAllText(Path.Combine(Globals.AppConfigPath, Globals.ConfigFileName));
            Assert.Contains("/photos/2024", json);
            Assert.DoesNotContain("user@example.org", json);
            Assert.Equal("/photos/2024", Settings.GetSetting(ConfigItems.Path));
            Assert.Equal("user@example.org", Settings.GetSetting(ConfigItems.EncryptedUserDetails));
        }

        [Fact]
        public void Settings_MissingFileStartsAtMyPictures_BadCipherTextComesBackAsGiven()
        {
            // With no config file, the path falls back to My Pictures and the user details come
            // back empty.
            File.Delete(Path.Combine(Globals.AppConfigPath, Globals.ConfigFileName));

            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), Settings.GetSetting(ConfigItems.Path));
            Assert.Equal("", Settings.GetSetting(ConfigItems.EncryptedUserDetails));
            // Text that is not valid cipher text comes back rather than throwing, here with its
            // spaces as plus signs.
            Assert.Equal("not+base64!", Settings.Decrypt("not base64!"));
        }

        [Fact]
        public void FindNodesByWordInTag_MatchesWholeEntriesAtAnyDepth()
        {
            var found = FormRunner.OnUiThread(() =>
            {
                var tree = new TreeView();
                var folder = tree.Nodes.Add("folder");
                // Tags hold comma-separated keywords. "dog" matches the whole entry in "cat,dog"
                // one level down and the root "dog", but not "hotdog", and "do" matches nothing.
                folder.Nodes.Add("cat.jpg").Tag = "cat,dog";
                tree.Nodes.Add("dog.jpg").Tag = "dog";
                folder.Nodes.Add("hotdog.jpg").Tag = "hotdog";
                return new[] { "dog", "do" }.Select(word => new TreeViewSearcher().FindNodesByWordInTag(tree, word)).ToArray();
            });

            Assert.Equal(new[] { "cat.jpg", "dog.jpg" }, found[0].Select(n => n.Text).OrderBy(t => t));
            Assert.Empty(found[1]);
        }

        [Fact]
        public void ReadingAFile_GivesItsKeywordsAndGpsInDecimalDegrees()
        {
            var file = MakeImage("london.jpg", keywords: new[] { "bridge", "river" });
            // South and west references make both coordinates negative once read back in decimal
            // degrees; they are compared to three places.
            using (var exiftool = System.Diagnostics.Process.Start("exiftool",
                       "-overwrite_original -GPSLatitude=51.5072 -GPSLatitudeRef=S -GPSLongitude=0.1275 -GPSLongitudeRef=W " + file))
            {
                exiftool.WaitForExit();
            }

            var image = Processing.GetTagsAndGpsFromFileAsync(new Image(file, null)).Result;

            Assert.True(image.Success);
            Assert.Equal(new[] { "bridge", "river" }, image.Keywords);
            Assert.Equal(-51.5072, image.Coordinates.Latitude, 3);
            Assert.Equal(-0.1275, image.Coordinates.Longitude, 3);
        }

        [Fact]
        public void ReadingAMissingFile_FailsWithAMessage()
        {
            var image = Processing.GetTagsAndGpsFromFileAsync(new Image(Path.Combine(Pictures, "gone.jpg"), null)).Result;

            Assert.False(image.Success);
            Assert.Equal("File does not exist", image.ErrorMessage);
        }

        [Fact]
        public void ProcessingAFileExifToolCannotRead_EndsAsErrorWithAShortMessage()
        {
            var file = Path.Combine(Pictures, "zeros.jpg");
            // Zero bytes with one trailing byte give a file exiftool cannot read as an image.
            File.WriteAllBytes(file, new byte[2048].Concat(new byte[] { 1 }).ToArray());

            var image = new Processing().ProcessImageAsync(Queue.Add(file, Queue.ProcessingType.Details), false,
                ProcessingType.TitleAndDescription, System.Threading.CancellationToken.None).Result;

            // The failure ends in Error with exiftool's message, and the item no longer counts as
            // active in the queue.
            Assert.Equal(ImageProcessingState.Error, image.State);
            Assert.Equal("ExifTool returned an error: Error: Reading keywords from file.", image.ErrorMessage);
            Assert.Equal(0, Queue.GetActiveItemCount());
        }

        [Fact]
        public void QueueingAFolderImage_SkipsATaggedFileUnlessToldToIgnoreTheMarker()
        {
            var file = MakeImage("old.jpg", keywords: new[] { "pear", "MibeTec - AI" });
            // The node's Name carries the full path. The file already has the marker, so it is
            // refused unless the second argument says to ignore the marker.
            var node = new TreeNode("old.jpg (2)") { Name = file };

            Assert.Equal(ImageProcessingState.Error, Processing.ProcessSingleNodeAndAddItToTheImageProcessingQueAsync(node, false).Result.State);
            Assert.Equal(ImageProcessingState.New, Processing.ProcessSingleNodeAndAddItToTheImageProcessingQueAsync(node, true).Result.State);
        }

        [Fact]
        public void RemoveKeywordFromTags_EndsWhenEveryFileIsWritten()
        {
            var beach = MakeImage("beach.jpg", keywords: new[] { "sea", "sand" });
            var dune = MakeImage("trip/dune.jpg", keywords: "sand");
            var tree = FormRunner.OnUiThread(() =>
            {
                var view = new TreeView();
                // Tree tags here are semicolon lists, and dune sits one folder down.
                view.Nodes.Add(beach, "beach.jpg (2)").Tag = "sea;sand";
                view.Nodes.Add("trip", "trip").Nodes.Add(dune, "dune.jpg (1)").Tag = "sand";
                return view;
            });
            var changed = new System.Collections.Generic.List<string>();
            var modifier = new TreeViewTagModifier();
            modifier.NodeChanged += (sender, e) => changed.Add(((Image)sender).FileName);

            // Wait returns only after both files are written. NodeChanged fires once per file,
            // beach before dune, with the image as sender.
            modifier.RemoveKeywordFromTags(tree, "sand").Wait();

            Assert.Equal(new[] { "sea" }, KeywordsOf(beach));
            Assert.Empty(KeywordsOf(dune));
            Assert.Equal(new[] { beach, dune }, changed);
        }

        [Fact]
        public void Queue_KeepsOneItemPerFile_AndCountsWhatTheLoopsCanPick()
        {
            var a = Path.Combine(Pictures, "a.jpg");
            Queue.Add(a, Queue.ProcessingType.Details);
            // A second Add for the same file keeps a single item, now of the Keywords type; the
            // Details item is gone, so the lookup of a New Details item later finds nothing.
            var read = Queue.Add(a, Queue.ProcessingType.Keywords);
            var sent = Queue.Add(Path.Combine(Pictures, "b.jpg"), Queue.ProcessingType.AI);

            // Both items count here: the Keywords one waits as Unprocessed, the AI one as New.
            Assert.Equal(2, Queue.GetUnprocessedItemCount());
            Assert.Same(read, Queue.GetImageByStateAndType(ImageProcessingState.Unprocessed, Queue.ProcessingType.Keywords));
            Assert.Same(sent, Queue.GetNextImageByState(ImageProcessingState.New));
            Assert.Null(Queue.GetImageByStateAndType(ImageProcessingState.New, Queue.ProcessingType.Details));

            // Update is given the item after its file name changed. UiBeingUpdated counts as
            // processed, Processing as processing, and both count as active: (0, 1, 1, 2).
            read.FileName = Path.Combine(Pictures, "a.png");
            read.State = ImageProcessingState.UiBeingUpdated;
            Queue.Update(read);
            sent.State = ImageProcessingState.Processing;
            Queue.Update(sent);
            Assert.Equal((0, 1, 1, 2), (Queue.GetProcessItemCount(), Queue.GetProcessingItemCount(), Queue.GetProcessedItemCount(), Queue.GetActiveItemCount()));

            // These are the queue's own objects, so setting their states is enough; updating with
            // an Error image that was never queued adds nothing to the counts.
            read.State = ImageProcessingState.Complete;
            sent.State = ImageProcessingState.Failed;
            Queue.Update(new Image(Path.Combine(Pictures, "c.jpg"), null) { State = ImageProcessingState.Error });
            Assert.Equal(0, Queue.GetActiveItemCount() + Queue.GetProcessItemCount());
        }
    }
}
