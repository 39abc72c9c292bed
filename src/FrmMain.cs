/*
 * Shows a folder of supported image files as a tree, queues those images for keyword, title and
 * description processing, and lets the user view and edit the keywords of the selected image. Each
 * node's Name holds the full path and is the key for every Nodes.Find lookup. A file's Text is
 * "name (count)", or "name (?)" while its keywords are still unread, and its Tag holds the
 * keywords joined by ';'. Work passes through the shared static Queue: tree walks add entries,
 * Processing runs them and reports back through ProcessImageCallBack, and UpdateTreeFromQueueAsync
 * writes finished entries onto their nodes. timFlasher polls the queue counts and re-enables the
 * buttons once the queue is empty, and SaveTree writes the tree to a cache that LoadTree reads
 * back on the next start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using MibeTec.App.Win.Classes;
using MibeTec.App.Win.Classes.Image;
using MibeTec.App.Win.components;
using MibeTec.App.Win.Properties;
using MibeTec.App.Win.Shared;
using Image = MibeTec.App.Win.Shared.Processed.Image;
using ImageProcessingState = MibeTec.App.Win.Shared.Processed.ImageProcessingState;
using Queue = MibeTec.App.Win.Shared.Queue;
using ProcessingType = MibeTec.App.Win.Classes.Image.ProcessingType;
using Timer = System.Windows.Forms.Timer;

namespace MibeTec.App.Win
{
    public class FrmMain : Form
    {
        /// <summary>
        /// Only read here: after a processing run its count is shown in a message box when it is
        /// not empty.
        /// </summary>
        public static readonly List<string> FileErrors = new List<string>();
        /// <summary>
        /// Checked at the start of SaveTree and always cleared in its finally block, so a save is
        /// skipped while another save is still in progress.
        /// </summary>
        private static bool _savingTree;
        /// <summary>
        /// The image shown in the details pane. The keyword handlers change its Keywords list, save
        /// it to the file and then replace it with the image that the save returns.
        /// </summary>
        public static Image SelectedImage = new Image();
        /// <summary>
        /// The "add keyword" label, kept last in the keyword panel. It is swapped out for a text
        /// box while a keyword is typed and put back on Escape or when the text box loses focus.
        /// </summary>
        private KeywordLabel _addKeywordLabel;
        /// <summary>
        /// Set when a processed image reports failure; the next timFlasher tick that finds the
        /// queue empty deletes the cache folder and resets this flag.
        /// </summary>
        private bool _clearCache;
        private IContainer components;
        private OpenFileDialog openFileDialog1;
        private FolderBrowserDialog folderBrowserDialog1;
        private Timer timerResetTreeColour;
        private Timer timFlasher;
        private TreeView treImages;
        private Panel panel1;
        private Label lblFileCount;
        private Button btnCancelQue;
        private PictureBox picStatusLight;
        private TextBox txtImageDirectory;
        private PictureBox picImageDisplay;
        private FlowLayoutPanel flowLayoutPanel1;
        private Panel panKeywordHolder;
        private Button btnProcessAllImages;
        private Button btnFolder;
        private Button btnProcessNew;
        private Button btnRefreshFolder;
        private CheckBox chkGetNewItems;
        private Button btnGetImageCount;
        private Button btnMoreImageDetails;
        private Label lblImageTitle;
        private ComboBox cmbProcessType;

        // Semaphore to control concurrency, allowing up to 50 operations to run simultaneously
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(Globals.MaxNumberOfProcesses);

        /// <summary>
        /// The combo box lists every ProcessingType value and has the first one selected.
        /// DropDownList stops the user typing a value, and each handler still falls back to
        /// Keywords when SelectedItem is not a ProcessingType.
        /// </summary>
        public FrmMain()
        {
            InitializeComponent();
            cmbProcessType.DataSource = Enum.GetValues(typeof(ProcessingType));
            cmbProcessType.SelectedIndex = 0;
            cmbProcessType.DropDownStyle = ComboBoxStyle.DropDownList;
        }

        


        /// <summary>
        /// A node with no children is treated as a file, any other node as a folder. An empty
        /// folder node therefore goes to ProcessFileNode, where File.Exists fails and it is
        /// skipped.
        /// </summary>
        private void ProcessTreeNodeAndAddToQue(TreeNode inNode, bool ignoreAlreadyProcessed)
        {
            // Process the current node
            if (inNode.Nodes.Count == 0)
            {
                ProcessFileNode(inNode, ignoreAlreadyProcessed);
            }
            else
            {
                ProcessDirectoryNode(inNode, ignoreAlreadyProcessed);
            }
        }

        private void ProcessFileNode(TreeNode fileNode, bool ignoreAlreadyProcessed)
        {
            // Name holds the full path, because AddNodeToTreeViewAsync uses the path as the node
            // key.
            var filePath = fileNode.Name;

            if (!FileExistsAndNotProcessed(filePath, ignoreAlreadyProcessed))
            {
                return;
            }

            AddFileToImageProcessingQueue(filePath);

            // Runs once per queued file, so the count label and the flashing light follow the
            // queue while a large folder is being walked.
            UpdateFileCountLabel();
        }

        private void ProcessDirectoryNode(TreeNode directoryNode, bool ignoreAlreadyProcessed)
        {
            foreach (TreeNode newNode in directoryNode.Nodes)
            {
                ProcessTreeNodeAndAddToQue(newNode, ignoreAlreadyProcessed);
            }
        }

        /// <summary>
        /// Returns true for an existing file that either has no node in the tree, or whose node is
        /// found and either ignoreAlreadyProcessed is set or Processing reports it as not yet
        /// processed. A path that no longer exists on disk is never queued.
        /// </summary>
        private bool FileExistsAndNotProcessed(string filePath, bool ignoreAlreadyProcessed)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            // The search covers the whole tree because the node may sit at any depth; the first
            // match is taken.
            var searchResults = treImages.Nodes.Find(filePath, true);
            if (searchResults.Length == 0)
            {
                return true;
            }

            return ignoreAlreadyProcessed || !Processing.HasImageAlreadyBeenProcessed(searchResults[0], false);
        }

        private void AddFileToImageProcessingQueue(string filePath)
        {
            // When Queue.Add does not report success, the entry it returns is set back to
            // Unprocessed and written back with Queue.Update.
            var added = Queue.Add(filePath, Queue.ProcessingType.Details);
            if (!added.Success)
            {
                added.State = ImageProcessingState.Unprocessed;
                Queue.Update(added);
            }
        }

        private void UpdateFileCountLabel()
        {
            // Goes through UpdateGui because ProcessImagesAsync walks the tree inside Task.Run.
            // Enabling timFlasher starts the polling that later re-enables the buttons.
            UpdateGui(() =>
            {
                lblFileCount.Text = $@"Added {Queue.GetUnprocessedItemCount()} images to the queue";
                timFlasher.Enabled = true;
            });
        }


        /// <summary>
        /// The work is wrapped in Task.Run and then in UpdateGui, so the node edits always run on
        /// the UI thread whatever thread calls this. The node gets Text such as "a.jpg (3)" and a
        /// Tag such as "sky;sea;sun". A failed result turns it red and shows the error as a
        /// tooltip; a successful result clears only a red colour. Afterwards the entry is marked
        /// Complete in the queue.
        /// </summary>
        private async Task ApplyImageProcessedToNodeAsync(TreeNode node, Image imageProcessed)
        {
            // Only the file part of the path is shown: "C:\Photos\a.jpg" becomes "a.jpg".
            var displayName = Path.GetFileName(imageProcessed.FileName);
            await Task.Run(() =>
            {
                UpdateGui(() =>
                {
                    node.Text = $@"{displayName} ({imageProcessed.Keywords.Count})";
                    node.Tag = string.Join(";", imageProcessed.Keywords.ToArray());
                    if (!imageProcessed.Success)
                    {
                        node.BackColor = Color.Red;
                        node.ToolTipText = imageProcessed.ErrorMessage;
                        _clearCache = true;
                    }
                    else
                    {
                        if (node.BackColor == Color.Red)
                        {
                            node.BackColor = Color.Transparent;
                            node.ToolTipText = "";
                        }
                    }

                    LogError("Updating tree node = " + node.Name);
                    imageProcessed.State = ImageProcessingState.Complete;
                    Queue.Update(imageProcessed);
                });
            });
        }

        private static void LogError(string message)
        {
        }
        /// <summary>
        /// Adds every file node whose text still carries the "(?)" marker to the queue as a
        /// Keywords job. Files at one level are queued first and each sub-folder is then searched
        /// in turn, one await at a time.
        /// </summary>
        private async Task GetUnprocessedItemsFromTreeViewAsync(TreeNodeCollection treeNodeCollection)
        {
            await Task.Run(async () =>
            {
                foreach (TreeNode treeNode in treeNodeCollection)
                {
                    if (File.Exists(treeNode.Name) && treeNode.Text.Contains("(?)"))
                    {
                        Queue.Add(new Image(treeNode.Name, new List<string>())
                        {
                            ProcessingType = Queue.ProcessingType.Keywords
                        });
                        UpdateFileCountLabel();
                    }
                }

                foreach (TreeNode newNode in treeNodeCollection)
                {
                    if (newNode != null && newNode.Nodes.Count > 0)
                    {
                        await GetUnprocessedItemsFromTreeViewAsync(newNode.Nodes);
                    }
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns every node, at any depth, whose Name matches ignoring case. A parent is listed
        /// before its descendants, and the list is empty when nothing matches.
        /// </summary>
        public List<TreeNode> FindNodesByName(TreeNodeCollection nodes, string name)
        {
            var nodesFound = new List<TreeNode>();
            foreach (TreeNode node in nodes)
            {
                if (node.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    nodesFound.Add(node);
                if (node.Nodes.Count > 0)
                    nodesFound.AddRange(FindNodesByName(node.Nodes, name));
            }
            return nodesFound;
        }



        /// <summary>
        /// Adds the folder's sub-folders first, each followed by its own contents, and then its
        /// supported image files labelled "name (?)" and queued for keyword reading. For example,
        /// folder A holding sub-folder B and x.jpg gets a node for B with B's contents, then "x.jpg
        /// (?)". A missing start folder shows a message box, and any other failure is written to
        /// the error log.
        /// </summary>
        private async Task BuildDirectoryAndFileTreeViewAsync(string startingDirectory, TreeNode parentNode)
        {
            if (!Directory.Exists(startingDirectory))
            {
                MessageBox.Show(@"Directory " + startingDirectory +
                                @" does not exist or is unable to be located!");
                return;
            }

            try
            {
                var dirInfo = new DirectoryInfo(startingDirectory);
                // The directory listing runs on the thread pool so that disk access does not block
                // the UI; node creation goes back to the UI thread through UpdateGui.
                var directories = await Task.Run(() => dirInfo.GetDirectories()).ConfigureAwait(false);
                // The extension filter is applied lazily when the foreach below enumerates the
                // files.
                var files = await Task.Run(() => dirInfo.GetFiles().Where(f => IsSupportedImageFile(f.Name))).ConfigureAwait(false);

                foreach (var directory in directories)
                {
                    // Folder nodes are added without being queued; only files are queued.
                    var newParentNode = await AddNodeToTreeViewAsync(parentNode, directory.FullName, directory.Name, false).ConfigureAwait(true);
                    await BuildDirectoryAndFileTreeViewAsync(directory.FullName, newParentNode).ConfigureAwait(false);
                }

                foreach (var file in files)
                {
                    await AddNodeToTreeViewAsync(parentNode, file.FullName, file.Name + " (?)").ConfigureAwait(true);
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        /// <summary>
        /// Invoke waits until the action has finished on the UI thread, so values that the action
        /// assigns can be read as soon as this returns.
        /// </summary>
        private void UpdateGui(Action updateAction)
        {
            if (InvokeRequired)
            {
                Invoke(updateAction);
            }
            else
            {
                updateAction();
            }
        }

        /// <summary>
        /// When the path already has a node, that node is returned and nothing new is added, but a
        /// node whose text still shows "(?)" is queued again for keyword reading. Otherwise a node
        /// keyed by fullPath is added under parentNode, or at the root when parentNode is null. The
        /// returned task is always already complete.
        /// </summary>
        private Task<TreeNode> AddNodeToTreeViewAsync(TreeNode parentNode, string fullPath, string nodeName, bool addToQue = true)
        {
            var existingNode = treImages.Nodes.Find(fullPath, true);
            if (existingNode.Length > 0)
            {
                if (existingNode[0].Text.Contains("(?)"))
                {
                    Queue.Add(fullPath, Queue.ProcessingType.Keywords);
                }
                return Task.FromResult(existingNode[0]);
            }

            TreeNode newNode = null;
            UpdateGui(() =>
            {
                // newNode is assigned inside the UI action; UpdateGui waits for that action, so
                // the value is set before it is used below.
                newNode = parentNode == null ? treImages.Nodes.Add(fullPath, nodeName) : parentNode.Nodes.Add(fullPath, nodeName);
            });

            if (!addToQue)
                return Task.FromResult(newNode);
            Queue.Add(fullPath, Queue.ProcessingType.Keywords);
            UpdateFileCountLabel();
            return Task.FromResult(newNode);
        }


        /// <summary>
        /// The check ignores case, so "IMG.JPG" matches ".jpg". A name without an extension yields
        /// an empty extension and is rejected. The set is rebuilt on every call.
        /// </summary>
        private bool IsSupportedImageFile(string fileName)
        {
            var extension = Path.GetExtension(fileName);
            var supportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".jpeg", ".jpg", ".tif", ".tiff", ".png", ".dng", ".psd"
            };
            return supportedExtensions.Contains(extension);
        }
        

        private void FormLoad(object sender, EventArgs e)
        {
            // Appends the version to the window title and restores the last folder from the
            // settings.
            Text += @" v" + Globals.AppVersion;
            txtImageDirectory.Text = Settings.GetSetting(ConfigItems.Path);
            var dirInfo = new FileInfo(Application.ExecutablePath).Directory;
            // The tool is expected in a Tools folder beside the executable. dirInfo is null only
            // if the executable path has no directory part.
            if (dirInfo != null) Globals.ExifToolPath = dirInfo.FullName + @"\Tools\exiftool.exe";
            if (Directory.Exists(txtImageDirectory.Text))
            {
                // Tries the saved tree first. Only when LoadTree fails is the folder scanned, and
                // PopulateTree then checks for the cache file again before deciding to scan.
                if (!LoadTree(treImages, txtImageDirectory.Text))
                {
                    PopulateTree(txtImageDirectory.Text, false, true);
                }
               
            }
            else
            {
                // Only the stored setting is changed here; the text box keeps the missing path.
                Settings.SetSetting(ConfigItems.Path, @"c:\");
            }
        }

        /// <summary>
        /// async void, so callers cannot await it. Passing true for newItemsOnly keeps the current
        /// nodes, so AddNodeToTreeViewAsync adds only paths it has not seen. A cached tree is
        /// loaded straight away; otherwise the folder is scanned, keywords are read for the queued
        /// files and the results are written onto the nodes, in that order. The tree is saved at
        /// the end either way.
        /// </summary>
        private async void PopulateTree(string inFolder, bool newItemsOnly, bool readFromCache = false)
        {
            if (!newItemsOnly) treImages.Nodes.Clear();
            // Toggles the buttons off. The cache branch toggles them back on; after a scan,
            // timFlasher turns them on once the queue is empty.
            SwitchAllButtons();
            PopulateImageDetails("");
            Cursor.Current = Cursors.WaitCursor;
            // The cache file is named by the hash of the folder path, matching the per-folder file
            // that SaveTree writes. With '&' both sides are always evaluated.
            if (File.Exists(Globals.AppConfigPath + @"\" + Processing.GetHashString(inFolder)) &  readFromCache)
            {
                LoadTree(treImages,inFolder);
                SwitchAllButtons();
            }
            else
            {
                
                timFlasher.Enabled = true;
                btnCancelQue.Visible = true;
                btnCancelQue.Enabled = true;
                // The scan queues every new file, and the two following calls read those files'
                // keywords and then apply the results to the tree.
                await BuildDirectoryAndFileTreeViewAsync(inFolder, null);
                await ProcessKeywordImageQueueAsync();
                await UpdateTreeFromQueueAsync();
            }

            Cursor.Current = Cursors.Default;
            treImages.Refresh();
            SaveTree();
        }

        private void treImages_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // The node's Name is its path, so this shows the image only for a selected file node.
            PopulateImageDetails(e.Node.Name);
        }

        /// <summary>
        /// Run by timerResetTreeColour to remove the highlight colours. Nodes are set to white
        /// whatever their current colour, red failure marks included; the root nodes themselves are
        /// not changed.
        /// </summary>
        private void ResetTreeColor()
        {
            foreach (TreeNode t in treImages.Nodes)
            {
                ResetTreeNodeColors(t);
            }
        }

        private void ResetTreeNodeColors(TreeNode treeNode)
        {
            foreach (TreeNode newNode in treeNode.Nodes)
            {
                if (newNode.BackColor != Color.White)
                {
                    UpdateGui(() => { newNode.BackColor = Color.White; });
                }

                if (newNode.Nodes.Count > 0)
                {
                    foreach (TreeNode childNode in newNode.Nodes)
                    {
                        ResetTreeNodeColors(childNode);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the details pane: the title, the shown image and the keyword panels, and hides
        /// the More Info button.
        /// </summary>
        private void ClearImageDetails()
        {
            UpdateGui(() =>
            {
                picImageDisplay.Tag = "";
                lblImageTitle.Text = "";
                picImageDisplay.Image?.Dispose();
                picImageDisplay.Image = null;
                // The controls are copied to a list first, because disposing a control removes it
                // from its parent's Controls collection while that collection is being walked.
                panKeywordHolder.Controls.Cast<Control>().ToList().ForEach(panel => panel.Dispose());
                panKeywordHolder.Controls.Clear();
                btnMoreImageDetails.Visible = false;
            });
        }

        /// <summary>
        /// async void. The pane is filled only when inFileName is the selected node's path and that
        /// node is a leaf whose file exists; any other case, such as a folder being selected,
        /// clears the pane. The keyword panel is built off screen and swapped in with UpdateGui,
        /// and SelectedImage is replaced by the image read for this node.
        /// </summary>
        private async void PopulateImageDetails(string inFileName)
        {
            if (string.IsNullOrEmpty(inFileName) || treImages.SelectedNode == null)
            {
                ClearImageDetails();
                return;
            }

            var selectedNode = treImages.SelectedNode;
            // Guards against a selection that changed while an earlier call was still waiting, as
            // well as folder nodes and files removed from disk.
            if (inFileName != selectedNode.Name || selectedNode.Nodes.Count > 0 || !File.Exists(selectedNode.Name))
            {
                ClearImageDetails();
                return;
            }

            try
            {
                // The stream stays open: GDI+ reads from it for as long as the image lives.
                var imageStream = new MemoryStream(await Processing.GetImageAsync(selectedNode.Name));
                var image = System.Drawing.Image.FromStream(imageStream);

                // Keywords come from the node's Tag; the title and description are read from the
                // file.
                var populatedImageProcessed = await PopulateImageProcessed(selectedNode);
                var flowLayoutPanel = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.Transparent,
                    AutoScroll = true
                };
                foreach (var keyword in populatedImageProcessed.Keywords)
                {
                    var keywordLabel = new KeywordLabel(false, true) { Text = keyword };
                    // KeywordLabel_Disposing removes this keyword from SelectedImage and saves it
                    // to the file, so disposing a keyword label has effects outside the pane.
                    keywordLabel.Disposing += KeywordLabel_Disposing;
                    flowLayoutPanel.Controls.Add(keywordLabel);
                    // Shift-click removes this keyword from the tags of every node in the tree.
                    keywordLabel.ShiftClickPerformed += KeywordLabel_ShiftClickPerformed;
                }

                _addKeywordLabel = new KeywordLabel(true, true);
                _addKeywordLabel.Click += AddKeywordLabel_Click;
                // The label is hooked to both Click and AddButtonClicked, so either one opens a
                // keyword text box.
                _addKeywordLabel.AddButtonClicked += AddKeywordLabel_Click;
                flowLayoutPanel.Controls.Add(_addKeywordLabel);

                UpdateGui(() =>
                {
                    // The previous bitmap is disposed before the new one is assigned to the
                    // picture box.
                    picImageDisplay.Image?.Dispose();
                    picImageDisplay.Image = image;
                    picImageDisplay.Tag = selectedNode.Name;
                    lblImageTitle.Text = populatedImageProcessed.Title;
                    SelectedImage = populatedImageProcessed;
                    btnMoreImageDetails.Visible = true;
                    panKeywordHolder.Controls.Cast<Control>().ToList().ForEach(panel => panel.Dispose());
                    panKeywordHolder.Controls.Clear();
                    panKeywordHolder.Controls.Add(flowLayoutPanel);
                });
            }
            catch (Exception e)
            {
                ClearImageDetails();
            }
        }

        /// <summary>
        /// Puts an entry text box where the add label was and focuses it. If the keyword panel is
        /// missing, the text box is created but not placed.
        /// </summary>
        private void AddKeywordLabel_Click(object? sender, EventArgs e)
        {

            var newTextBox = CreateKeywordTextBox();

            // Find the FlowLayoutPanel
            var flowLayoutPanel = panKeywordHolder.Controls.OfType<FlowLayoutPanel>().FirstOrDefault();
            if (flowLayoutPanel != null)
            {
                flowLayoutPanel.Controls.Remove(_addKeywordLabel); // Remove the add keyword label
                flowLayoutPanel.Controls.Add(newTextBox); // Add the new textbox
                // Scrolls to the end so that the new text box, which is always the last control,
                // is visible.
                flowLayoutPanel.VerticalScroll.Value = flowLayoutPanel.VerticalScroll.Maximum;
            }


            newTextBox.Focus(); // Set focus to the new textbox
        }

        /// <summary>
        /// Enter commits the trimmed text: a duplicate shows a message and leaves the text box
        /// open, and blank text does nothing. A new keyword becomes a label, and a fresh text box
        /// follows it so that several keywords can be typed in a row. The keyword list is then
        /// saved to the file, the node is updated and the tree is saved. Escape drops the text box
        /// and restores the add label.
        /// </summary>
        private async void TextBox_KeyDown(object? sender, KeyEventArgs e)
        {

            if (sender is not TextBox textBox)
                return;

            switch (e.KeyCode)
            {
                case Keys.Enter:
                    var newKeyword = textBox.Text.Trim();
                    // List.Contains compares case-sensitively, so "Sky" and "sky" count as
                    // different keywords.
                    if (SelectedImage.Keywords.Contains(newKeyword))
                    {
                        MessageBox.Show("Keyword already exists on image.", @"Already Exists", MessageBoxButtons.OK);
                        return;
                    }

                    if (!string.IsNullOrEmpty(newKeyword))
                    {
                        SelectedImage.Keywords.Add(newKeyword);
                        var newLabel = new KeywordLabel(false, true)
                            { Text = newKeyword };
                        newLabel.Disposing += KeywordLabel_Disposing;
                        newLabel.ShiftClickPerformed += KeywordLabel_ShiftClickPerformed;

                        // Find the FlowLayoutPanel
                        var flowLayoutPanel = panKeywordHolder.Controls.OfType<FlowLayoutPanel>().FirstOrDefault();

                        // Check if the FlowLayoutPanel exists
                        if (flowLayoutPanel != null)
                        {
                            textBox.Dispose(); // Dispose of the textbox instead of removing it
                            flowLayoutPanel.Controls.Add(newLabel); // Add the new label

                            var newTextBox = CreateKeywordTextBox(); // Create a new textbox
                            flowLayoutPanel.Controls.Add(newTextBox); // Add the new textbox
                            newTextBox.Focus(); // Set focus to the new textbox

                            // The add label stays out of the panel while the follow-up text box is
                            // open; TextBox_Leave or Escape puts it back.
                            flowLayoutPanel.Controls.Remove(_addKeywordLabel); // Remove the add keyword label
                            flowLayoutPanel.VerticalScroll.Value = flowLayoutPanel.VerticalScroll.Maximum;

                            flowLayoutPanel.PerformLayout();
                        }



                        // We need to add the new keyword to the image too
                        SelectedImage = await Processing.SaveKeywordsToFileAsync(Globals.ExifToolPath, SelectedImage);
                        // The node is looked up by file path so that its text and tag show the new
                        // keyword count.
                        var nodes = treImages.Nodes.Find(SelectedImage.FileName, true);
                        if (nodes.Length > 0)
                        {
                            await ApplyImageProcessedToNodeAsync(nodes[0], SelectedImage);

                        }

                        SaveTree();
                    }

                    break;
                case Keys.Escape:
                    // Escape saves nothing; the typed text is discarded.
                    var panel = panKeywordHolder.Controls.OfType<FlowLayoutPanel>().FirstOrDefault();
                    if (panel != null)
                    {
                        panel.Controls.Remove(textBox); // Remove the textbox
                        panel.Controls.Add(_addKeywordLabel);
                    }

                    textBox.Dispose(); // Dispose of the textbox
                    break;
            }
        }

        /// <summary>
        /// Uses Arial 12 to match the keyword labels, and hooks the Enter/Escape and focus-loss
        /// handlers that commit or drop the entry.
        /// </summary>
        private TextBox CreateKeywordTextBox()
        {
            var newTextBox = new TextBox
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Font = new Font("Arial", 12, FontStyle.Regular) // Match label font
            };
            newTextBox.KeyDown += TextBox_KeyDown;
            newTextBox.Leave += TextBox_Leave;
            return newTextBox;
        }

        /// <summary>
        /// Leaving the text box commits non-empty text exactly as Enter does, except that a
        /// duplicate is dropped without a message. In every case the add label is put back and the
        /// text box is disposed.
        /// </summary>
        private async void TextBox_Leave(object? sender, EventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            var newKeyword = textBox.Text.Trim();
            var flowLayoutPanel = panKeywordHolder.Controls.OfType<FlowLayoutPanel>().FirstOrDefault();

            // Check if the textbox is empty or only contains whitespace
            if (!string.IsNullOrEmpty(newKeyword) && !SelectedImage.Keywords.Contains(newKeyword))
            {
                SelectedImage.Keywords.Add(newKeyword);
                var newLabel = new KeywordLabel(false, true) { Text = newKeyword };
                newLabel.Disposing += KeywordLabel_Disposing;
                newLabel.ShiftClickPerformed += KeywordLabel_ShiftClickPerformed;
                // When the keyword panel is missing, the keyword is still saved to the file but no
                // label is added.
                flowLayoutPanel?.Controls.Add(newLabel);
                SelectedImage = await Processing.SaveKeywordsToFileAsync(Globals.ExifToolPath, SelectedImage);
                var nodes = treImages.Nodes.Find(SelectedImage.FileName, true);
                if (nodes.Length > 0)
                {
                    await ApplyImageProcessedToNodeAsync(nodes[0], SelectedImage);
                }

                SaveTree();
            }

            // Add AddKeywordLabel back to the FlowLayoutPanel
            if (flowLayoutPanel != null)
            {
                // Appended after any new label, so the add label stays last.
                flowLayoutPanel.Controls.Add(_addKeywordLabel);
            }

            textBox.Dispose(); // Dispose of the textbox
        }

        /// <summary>
        /// A new TreeViewTagModifier is used for each shift-click. It removes the label's text from
        /// the ';'-separated tags across the whole tree, and each node it changes is reported back
        /// through NodeChanged.
        /// </summary>
        private async void KeywordLabel_ShiftClickPerformed(object? sender, EventArgs e)
        {
            var keywordLabel = (Label)sender;
            var tagModifier = new TreeViewTagModifier();
            tagModifier.NodeChanged += TagModifierOnNodeChanged;
            await tagModifier.RemoveKeywordFromTags(treImages, keywordLabel.Text, ';');
        }

        /// <summary>
        /// The sender is treated as the changed Image and is written onto the node with the same
        /// path.
        /// </summary>
        private async void TagModifierOnNodeChanged(object sender, EventArgs e)
        {
            var updatedImage = (Image)sender;
            var nodes = treImages.Nodes.Find(updatedImage.FileName, true);
            if (nodes.Length > 0)
            {
                await ApplyImageProcessedToNodeAsync(nodes[0], updatedImage);
            }
        }

        /// <summary>
        /// Removes the label's keyword from SelectedImage, rewrites the node, saves the keyword
        /// list to the file and saves the tree. A sender that is not a Label removes nothing, but
        /// the node rewrite and both saves still run.
        /// </summary>
        private async void KeywordLabel_Disposing(object? sender, EventArgs e)
        {
            var label = sender as Label;
            if (label != null)
            {
                SelectedImage.Keywords.Remove(label.Text);
            }

            var nodes = treImages.Nodes.Find(SelectedImage.FileName, true);
            if (nodes.Length > 0)
            {
                await ApplyImageProcessedToNodeAsync(nodes[0], SelectedImage);
            }

            // The node is updated before this save; SelectedImage is then replaced by the image
            // the save returns.
            SelectedImage = await Processing.SaveKeywordsToFileAsync(Globals.ExifToolPath, SelectedImage);
            SaveTree();
        }

        private void TreImages_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
                return;

            if (sender is not TreeView curTreeView)
                return;

            // A right-click also selects the node under the pointer; a click on empty space does
            // nothing.
            curTreeView.SelectedNode = curTreeView.GetNodeAt(e.X, e.Y);
            if (curTreeView.SelectedNode == null)
                return;

            var newContextMenu = new ContextMenu();
            
            // Folder nodes never get a Tag and their Name is not a file, so they get the folder
            // menu. A file node gets the image menu even before its Tag is set, because its file
            // exists.
            if ((curTreeView.SelectedNode.Tag == null) && !(File.Exists(curTreeView.SelectedNode.Name)))
            {
                newContextMenu.MenuItems.Add("Refresh").Click += PopupMenu_RefreshFolder_Click;
                newContextMenu.MenuItems.Add("Process new images in folder").Click +=
                    PopupMenu_PopulateNewKeywordsFolder_Click;

                var processAll = newContextMenu.MenuItems.Add("Process all images in folder");
                processAll.Click += PopupMenu_PopulateAllKeywordsFolder_Click;
                // BarBreak and Break start a new menu column; BarBreak also draws a dividing bar.
                processAll.BarBreak = true;

                var removeAll = newContextMenu.MenuItems.Add("Remove all data");
                removeAll.Click += RemoveKeywordsFromAllNodesAsync;
                removeAll.Break = true;
                
                var createBlog = newContextMenu.MenuItems.Add("Create Blog Post");
                createBlog.Click += CreateBlogFromImagesAsync;
                createBlog.Break = true;

            }
            else
            {
                newContextMenu.MenuItems.Add("Get keywords").Click += PopupMenuPopulateKeywords_Click;
                newContextMenu.MenuItems.Add("Get title, and description").Click +=
                    PopupMenuPopulateTitleAndDescription_Click;
                newContextMenu.MenuItems.Add("Get title, description and keywords").Click +=
                    PopupMenuPopulateKeywordsTitleAndDescription_Click;

                newContextMenu.MenuItems.Add("Remove all data").Click += PopupMenuRemoveKeywords_Click;
                curTreeView.SelectedNode.ContextMenu = newContextMenu;
            }
            // The menu is attached to the node rather than shown directly.
            curTreeView.SelectedNode.ContextMenu = newContextMenu;
        }

        /// <summary>
        /// Queues only the selected file and runs the queue with its first argument true, asking
        /// for title, description and keywords together; finished entries are then written onto the
        /// tree.
        /// </summary>
        private async void PopupMenuPopulateKeywordsTitleAndDescription_Click(object sender, EventArgs e)
        {
            SwitchAllButtons();
            timFlasher.Enabled = true;
            btnCancelQue.Enabled = true;
            btnCancelQue.Visible = true;
            Queue.Add(treImages.SelectedNode.Name, Queue.ProcessingType.Details);
            var newProcessing = new Processing();
            await newProcessing.ProcessImageQueue(true, ProcessImageCallBack, Classes.Image.ProcessingType.TitleDescriptionAndKeywords);
            await UpdateTreeFromQueueAsync();
        }

        /// <summary>
        /// Starts the blog generation without waiting; that method handles its own errors and
        /// status text.
        /// </summary>
        private void CreateBlogFromImagesAsync(object? sender, EventArgs e)
        {
            CreateBlogFromImagesInFolderAsync(treImages.SelectedNode);
        }

        /// <summary>
        /// Clears the data of the selected folder and everything below it, then saves the tree.
        /// </summary>
        private async void RemoveKeywordsFromAllNodesAsync(object? sender, EventArgs e)
        {
            await RemoveKeywordsFromAllNodesAsync(treImages.SelectedNode);
            SaveTree();
        }

        private async void PopupMenu_PopulateNewKeywordsFolder_Click(object sender, EventArgs e)
        {
            SwitchAllButtons();
            // false skips files that Processing reports as already processed, so only new images
            // in this folder are queued.
            ProcessTreeNodeAndAddToQue(treImages.SelectedNode, false);
            timFlasher.Enabled = true;
            btnCancelQue.Enabled = true;
            btnCancelQue.Visible = true;
            var newProcessing = new Processing();
            var selectedOption = ProcessingType.Keywords;
            // The combo box choice decides what is generated; Keywords is the fallback.
            if (cmbProcessType.SelectedItem is ProcessingType item)
            {
                selectedOption = item;
            }

            await newProcessing.ProcessImageQueue(false, ProcessImageCallBack, selectedOption);

            await UpdateTreeFromQueueAsync();
            // Node highlight colours are cleared five seconds after the run.
            timerResetTreeColour.Interval = 5000;
            timerResetTreeColour.Start();
        }

        private async void PopupMenu_RefreshFolder_Click(object? sender, EventArgs e)
        {
            if (!chkGetNewItems.Checked)
            {
                // When "New Items only" is unchecked the folder's children are removed, so the
                // whole folder is scanned afresh; when it is checked the existing nodes stay and
                // only unseen paths are added.
                treImages.SelectedNode.Nodes.Clear();
            }

            await BuildDirectoryAndFileTreeViewAsync(treImages.SelectedNode.Name, treImages.SelectedNode);
            // Saves the rescanned tree before keyword reading, and again after the results are
            // applied.
            SaveTree();
            timFlasher.Enabled = true;
            btnCancelQue.Visible = true;
            btnCancelQue.Enabled = true;
            await ProcessKeywordImageQueueAsync();
            await UpdateTreeFromQueueAsync();
            SaveTree();
        }

        /// <summary>
        /// Writes finished queue entries onto their nodes until the queue reports no processed
        /// items. When no entry in the UiBeingUpdated state is returned, the loop tries again
        /// straight away. Redrawing is suspended during the updates, and after every 100 nodes it
        /// is resumed for a 10 ms pause so the tree can repaint and input is handled. For example,
        /// 250 entries repaint after the 100th and the 200th, and once more in finally.
        /// </summary>
        private async Task UpdateTreeFromQueueAsync()
        {
            int imageCount = 0;
            treImages.BeginUpdate();

            try
            {
                while (Queue.GetProcessedItemCount() > 0)
                {
                    // Entries in this state are the ones the keyword-reading and processing steps
                    // have finished.
                    var nextImageToProcess = Queue.GetNextImageByState(ImageProcessingState.UiBeingUpdated);
                    if (nextImageToProcess == null)
                        continue;

                    ProcessNodeUpdate(nextImageToProcess);

                    imageCount++;

                    if (imageCount % 100 == 0)
                    {
                        // Refresh the UI every 100 images
                        treImages.EndUpdate();
                        await Task.Delay(10); // Introduce a small async delay
                        treImages.BeginUpdate();
                    }
                }
            }
            finally
            {
                treImages.EndUpdate();
            }
        }


        /// <summary>
        /// Runs on the UI thread from UpdateTreeFromQueueAsync. The node is found by the original
        /// file name because that path is still its key. A missing node just completes the entry; a
        /// found node gets its text, tag and colour from the result, and the details pane is
        /// reloaded when that node is selected.
        /// </summary>
        private void ProcessNodeUpdate(Image nextImageToProcess)
        {

            LogError("1.1");
            // The state is written back before the node work, so the entry is no longer counted
            // among the items waiting for the tree.
            nextImageToProcess.State = ImageProcessingState.UiBeingUpdated;
            Queue.Update(nextImageToProcess);

            LogError("1.2");
            var originalFileName = nextImageToProcess.OrginalFileName;
            LogError("1.3");
            var foundNodes = treImages.Nodes.Find(originalFileName, true);
            
            LogError("1.4");
            if (foundNodes.Length == 0)
            {
                nextImageToProcess.State = ImageProcessingState.Complete;
                Queue.Update(nextImageToProcess);
                return;
            }

            var selectedNode = foundNodes[0];
            LogError($"updating node {nextImageToProcess.FileName} ");
            LogError("1.5");
            if (nextImageToProcess.State == ImageProcessingState.FileRenamed &&
                nextImageToProcess.FileName != nextImageToProcess.OrginalFileName)
            {
                var fileDets = new FileInfo(nextImageToProcess.FileName);
                LogError("2.1");
                if (fileDets.Exists)
                {
                    var updatedNode = selectedNode.Parent.Nodes.Add(nextImageToProcess.FileName,
                        fileDets.Name + "(" + nextImageToProcess.Keywords.Count + ")");
                    if (selectedNode.IsSelected)
                    {
                        treImages.SelectedNode = updatedNode;
                    }

                    selectedNode.Remove();
                    selectedNode = updatedNode;


                }
            }

            LogError("2");
            var displayName = Path.GetFileName(nextImageToProcess.FileName);
            LogError("2.1");
            var keywordCount = nextImageToProcess.Keywords.Count;
            LogError("2.1.1");
            // For example, "b.jpg" with two keywords is shown as "b.jpg (2)", and its Tag becomes
            // "x;y".
            selectedNode.Text = $@"{displayName} ({keywordCount})";
            LogError("2.2");
            selectedNode.Tag = string.Join(";", nextImageToProcess.Keywords.ToArray());
            LogError("3");
            // A failure marks the node red and flags the cache for clearing; a later success
            // removes only a red colour, leaving any other colour as it is.
            if (!nextImageToProcess.Success)
            {
                selectedNode.BackColor = Color.Red;
                selectedNode.ToolTipText = nextImageToProcess.ErrorMessage;
                _clearCache = true;
            }
            else if (selectedNode.BackColor == Color.Red)
            {
                selectedNode.BackColor = Color.Transparent;
                selectedNode.ToolTipText = "";
            }
            
            if (selectedNode.IsSelected)
            {
                PopulateImageDetails(nextImageToProcess.FileName);
            }
            LogError("4");

            LogError("5");
            // Marking the entry Complete lowers the processed count, which lets the loop in
            // UpdateTreeFromQueueAsync end.
            nextImageToProcess.State = ImageProcessingState.Complete;
            Queue.Update(nextImageToProcess);
            LogError("6");
        }

        private async void PopupMenu_PopulateAllKeywordsFolder_Click(object sender, EventArgs e)
        {
            SwitchAllButtons();
            timFlasher.Enabled = true;
            btnCancelQue.Enabled = true;
            btnCancelQue.Visible = true;
            // true queues every existing file below the selected folder, whether or not it was
            // processed before.
            await ProcessTreeViewNodesAndAddThemToTheImageProcessingQueAsync(treImages.SelectedNode.Nodes, true);
            var newProcessing = new Processing();
            var selectedOption = ProcessingType.Keywords;
            if (cmbProcessType.SelectedItem is ProcessingType item)
            {
                selectedOption = item;
            }

            await newProcessing.ProcessImageQueue(true, ProcessImageCallBack, selectedOption);

            await UpdateTreeFromQueueAsync();
            timerResetTreeColour.Interval = 5000;
            timerResetTreeColour.Start();
        }

        private async void PopupMenuPopulateTitleAndDescription_Click(object sender, EventArgs e)
        {
            SwitchAllButtons();
            timFlasher.Enabled = true;
            btnCancelQue.Enabled = true;
            btnCancelQue.Visible = true;
            // Queues just the selected file for title and description.
            Queue.Add(treImages.SelectedNode.Name, Queue.ProcessingType.Details);
            var newProcessing = new Processing();
            await newProcessing.ProcessImageQueue(true, ProcessImageCallBack, Classes.Image.ProcessingType.TitleAndDescription);
            await UpdateTreeFromQueueAsync();
        }

        private async void PopupMenuPopulateKeywords_Click(object sender, EventArgs e)
        {
            SwitchAllButtons();
            timFlasher.Enabled = true;
            btnCancelQue.Enabled = true;
            btnCancelQue.Visible = true;
            Queue.Add(treImages.SelectedNode.Name, Queue.ProcessingType.Details);
            var newProcessing = new Processing();
            await newProcessing.ProcessImageQueue(true, ProcessImageCallBack, Classes.Image.ProcessingType.Keywords);
            await UpdateTreeFromQueueAsync();
            // Only this single-file variant saves the tree when it finishes.
            SaveTree();
        }

        private async void PopupMenuRemoveKeywords_Click(object sender, EventArgs e)
        {
            await RemoveKeywordsFromNodeAsync(treImages.SelectedNode);
        }

        public static async Task SaveStringToFileAsync(string content, string fileName)
        {
            // Overwrites any existing file, using StreamWriter's default UTF-8 encoding.
            using var writer = new StreamWriter(fileName, false);
            await writer.WriteAsync(content);
        }

        /// <summary>
        /// With no argument the buttons are toggled, based on btnProcessAllImages' current state,
        /// so a caller that switches them off must toggle once more to switch them back on. With a
        /// value every button is set to it. btnCancelQue is not part of the set.
        /// </summary>
        private void SwitchAllButtons(bool? enableState = null)
        {
            if (enableState == null)
            {
                if (btnProcessAllImages.Enabled)
                {
                    btnProcessAllImages.Enabled = false;
                    btnProcessNew.Enabled = false;
                    btnFolder.Enabled = false;
                    btnRefreshFolder.Enabled = false;
                    btnGetImageCount.Enabled = false;
                }
                else
                {
                    btnProcessAllImages.Enabled = true;
                    btnProcessNew.Enabled = true;
                    btnFolder.Enabled = true;
                    btnRefreshFolder.Enabled = true;
                    btnGetImageCount.Enabled = true;
                }
            }
            else
            {
                var enabled = enableState.Value;
                btnProcessAllImages.Enabled = enabled;
                btnProcessNew.Enabled = enabled;
                btnFolder.Enabled = enabled;
                btnRefreshFolder.Enabled = enabled;
                btnGetImageCount.Enabled = enabled;
            }
        }

        private async void CreateBlogFromImagesInFolderAsync(TreeNode inTreeNode)
        {
            SwitchAllButtons();
            lblFileCount.Text = "Generating blog, please wait";
            var imageToProcessList = new List<Image>();
            // Only the folder's direct children that are existing files are used; the contents of
            // sub-folders are not.
            foreach (TreeNode newNode in inTreeNode.Nodes)
            {
                if (!File.Exists(newNode.Name))
                    continue;
                var imageProcessed = await PopulateImageProcessed(newNode);
                imageToProcessList.Add(imageProcessed);
            }
            var newApi = new Api();
            // The keywords, titles and descriptions of the images go to the Api, which returns the
            // post text or an error message.
            var blogResult = await newApi.GetBlogTextFromImagesProcessedAsync(imageToProcessList);
            if (blogResult.Success)
            {
                // Writes blog.txt into the folder, replacing any earlier file, and opens Explorer
                // with that file selected.
                await SaveStringToFileAsync(blogResult.Data, inTreeNode.Name + @"\blog.txt");
                var args = "/select, \"" + inTreeNode.Name + @"\blog.txt" + "\"";
                Process.Start("explorer.exe", args);
                lblFileCount.Text = "Blog Generated";
            }
            else
            {
                lblFileCount.Text = $@"Error creating blog - {blogResult.Message}";
            }
            SwitchAllButtons();
        }

 

        /// <summary>
        /// The Tag is split on ';', empty parts are dropped and the rest sorted; for example "b;;a"
        /// gives ["a", "b"]. A node without a Tag keeps the default keywords of a new Image. The
        /// Tag is read inside UpdateGui so that it is read on the UI thread. Only the title and
        /// description are copied from the file read.
        /// </summary>
        public async Task<Image> PopulateImageProcessed(TreeNode inTreeNode)
        {
            var outImageProcessed = new Image();
            UpdateGui(() =>
            {
                List<string> tagList = null;
                if (inTreeNode.Tag != null)
                {
                    tagList = inTreeNode.Tag.ToString().Split(';')
                        .Where(v => v != "").ToList();
                }

                if (tagList != null)
                {
                    tagList.Sort();
                    outImageProcessed.Keywords = tagList;
                }

                outImageProcessed.FileName = inTreeNode.Name;
            });
            var imageWithDetails = await Processing.ReadTitleAndDescriptionFromFileAsync(Globals.ExifToolPath, outImageProcessed);
            outImageProcessed.Description = imageWithDetails.Description;
            outImageProcessed.Title = imageWithDetails.Title;
            return outImageProcessed;
        }

        /// <summary>
        /// Clears the given node first, which does nothing for a folder because its Name is not a
        /// file, and then every child in parallel. Each file waits for a semaphore slot, and the
        /// slot is released in a continuation that runs whether the removal succeeds or fails.
        /// Task.Run unwraps the async lambda, so WhenAll waits for the whole subtree.
        /// </summary>
        private async Task RemoveKeywordsFromAllNodesAsync(TreeNode inTreeNode)
        {
            await RemoveKeywordsFromNodeAsync(inTreeNode);
            var tasks = new List<Task>();
            foreach (TreeNode newNode in inTreeNode.Nodes)
            {
                if (newNode == null)
                    continue;
                
                // A sub-folder takes no slot: it waits for slots of its own, and holding one
                // while it waits could leave every slot held by a waiting folder.
                if (newNode.Nodes.Count > 0)
                {
                    // newNode is declared by the foreach, so each task captures its own node.
                    tasks.Add(Task.Run(() => RemoveKeywordsFromAllNodesAsync(newNode)));
                }
                else
                {
                    await _semaphore.WaitAsync();
                    tasks.Add(Task.Run(() => RemoveKeywordsFromNodeAsync(newNode))
                        .ContinueWith(_ => _semaphore.Release()));
                }
               
            }
            
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Marks the node with the processing colour, empties its Tag, writes an empty keyword list
        /// to the file and passes the result to ProcessImageCallBack, which updates the node's
        /// text. Folders and missing files are skipped, and every exception is swallowed.
        /// </summary>
        private async Task RemoveKeywordsFromNodeAsync(TreeNode inTreeNode)
        {
            try
            {
                var fileTreeNode = inTreeNode.Name;
                if (!File.Exists(fileTreeNode))
                    return;

                UpdateGui(() =>
                {
                    inTreeNode.BackColor = ColorTranslator.FromHtml(Globals.ProcessColor);
                    inTreeNode.Tag = "";
                });

                var imageProcessed = new Image(fileTreeNode, new List<string>())
                {
                    Keywords = new List<string>()
                };
                imageProcessed = await Processing.SaveKeywordsToFileAsync(Globals.ExifToolPath, imageProcessed);
                ProcessImageCallBack(imageProcessed);

                UpdateGui(() =>
                {
                    // PopulateImageDetails fills the pane only when this file's node is selected;
                    // otherwise it clears the pane.
                    PopulateImageDetails(fileTreeNode);
                });

                // The processing colour is cleared by the reset timer.
                timerResetTreeColour.Interval = 2000;
                timerResetTreeColour.Start();
            }
            catch (Exception)
            {
                // ignored
            }


        }

        /// <summary>
        /// Handles a processed entry reported by Processing. The node is found by its original
        /// path; when there is none, the entry is just completed. When the file has been renamed
        /// and the new file exists, a replacement node keyed by the new path is added under the
        /// same parent, takes over the selection, the old node is removed and the tree is saved.
        /// The result is then applied to the node without waiting for it.
        /// </summary>
        public void ProcessImageCallBack(Image inImageProcessed)
        {
            var originalFileName = inImageProcessed.OrginalFileName;
            var foundNodes = treImages.Nodes.Find(originalFileName, true);

            if (foundNodes.Length == 0)
            {
                inImageProcessed.State = ImageProcessingState.Complete;
                Queue.Update(inImageProcessed);
                return;
            }

            var selectedNode = foundNodes[0];
            if (inImageProcessed.State == ImageProcessingState.FileRenamed &&
                inImageProcessed.FileName != inImageProcessed.OrginalFileName)
            {
                var fileDets = new FileInfo(inImageProcessed.FileName);
                if (fileDets.Exists)
                {
                    UpdateGui(() =>
                    {
                        // The node is named "name(count)" here; ApplyImageProcessedToNodeAsync
                        // rewrites the text afterwards as "name (count)".
                        var updatedNode = selectedNode.Parent.Nodes.Add(inImageProcessed.FileName,
                            fileDets.Name + "(" + inImageProcessed.Keywords.Count + ")");
                        if (selectedNode.IsSelected)
                        {
                            treImages.SelectedNode = updatedNode;
                        }

                        selectedNode.Remove();
                        // Reassigning the captured variable inside the synchronous Invoke means
                        // the Task.Run below updates the new node, not the removed one.
                        selectedNode = updatedNode;
                    });
                    inImageProcessed.State = ImageProcessingState.Complete;
                    Queue.Update(inImageProcessed);
                    SaveTree();
                }
            }
            
            // Not awaited, so this method returns before the node shows the result;
            // ApplyImageProcessedToNodeAsync marks the entry Complete again when it runs.
            Task.Run(async () =>
            {
                await ApplyImageProcessedToNodeAsync(selectedNode, inImageProcessed);
            });

            inImageProcessed.State = ImageProcessingState.Complete;
            Queue.Update(inImageProcessed);
        }

        private void BtnOpenFolder_Click(object sender, EventArgs e)
        {
            using var fbd = new FolderBrowserDialog();
            fbd.SelectedPath = txtImageDirectory.Text;
            // Cancelling the dialog or picking a blank path changes nothing.
            if (fbd.ShowDialog() != DialogResult.OK || string.IsNullOrWhiteSpace(fbd.SelectedPath))
                return;
            txtImageDirectory.Text = fbd.SelectedPath;
            Settings.SetSetting(ConfigItems.Path, txtImageDirectory.Text);
            // PopulateTree is async void, so control returns here at its first await; PopulateTree
            // saves the tree again once it finishes.
            PopulateTree(fbd.SelectedPath, false, true);
            SaveTree();
        }

        /// <summary>
        /// Tries to open the file with no sharing. Only a sharing violation, tested through the low
        /// 16 bits of HResult, counts as "in use"; any other IOException is not caught here and
        /// reaches the caller.
        /// </summary>
        public static bool IsFileInUse(FileInfo file)
        {
            if (!file.Exists)
                return false; // A missing file cannot be in use

            try
            {
                using (file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // File is not in use
                }
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32) // ERROR_SHARING_VIOLATION
            {
                return true; // File is in use
            }

            return false; // File is not in use
        }
        /// <summary>
        /// Serialises the root nodes, with all their children, twice: into treenode.dat, and into a
        /// per-folder file named by the hash of the directory box's current text. The save is
        /// skipped when treenode.dat is held open elsewhere. IO errors are written to the console
        /// and the method returns normally.
        /// </summary>
        public void SaveTree()
        {
            try
            {
                var appDataFile = Globals.AppConfigPath + @"\treenode.dat";
                // The per-folder key is taken from the text box, not from the folder the tree was
                // built from.
                var pathSpecificCacheFile = Globals.AppConfigPath + @"\" + Processing.GetHashString(txtImageDirectory.Text);

                if (!_savingTree)
                {
                    if (IsFileInUse(new FileInfo(appDataFile)))
                    {
                        Console.WriteLine("File is in use by another process.");
                        return;
                    }

                    try
                    {
                        using Stream stream = File.Open(appDataFile, FileMode.Create);
                        var binaryFormatter = new BinaryFormatter();
                        binaryFormatter.Serialize(stream, treImages.Nodes.Cast<TreeNode>().ToList());
                        // The flag stays set while the second file is written, and finally clears
                        // it.
                        _savingTree = true;


                        // After saving to appDataFile, save this tree to a cache file specific to the current path
                        using Stream streamAppDataFile = File.Open(pathSpecificCacheFile, FileMode.Create);
                        // The same formatter writes the same node list again, so both files hold
                        // the same tree.
                        binaryFormatter.Serialize(streamAppDataFile, treImages.Nodes.Cast<TreeNode>().ToList());
                    }
                    catch (IOException ioEx)
                    {
                        Console.WriteLine("Error reading the file: " + ioEx.Message);
                        // Handle other IO exceptions and errors
                    }
                    finally
                    {
                        _savingTree = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex); // Handle or log more general exceptions
            }
        }

        /// <summary>
        /// Clears the tree first, so a failed load leaves it empty and returns false, and callers
        /// then scan the folder. The per-folder cache is preferred; otherwise treenode.dat, the
        /// last tree SaveTree wrote for any folder, is used. A stream that does not deserialise to
        /// a sequence of TreeNode gives an empty tree but still returns true.
        /// </summary>
        public static bool LoadTree(TreeView tree, string rootPath)
        {
            try
            {
                var cacheFile = Globals.AppConfigPath + @"\" + Processing.GetHashString(rootPath);
                tree.Nodes.Clear();
                if (!File.Exists(cacheFile))
                {
                    cacheFile = Globals.AppConfigPath + @"\treenode.dat";
                    if (!File.Exists(cacheFile))
                        return false;
                }

                // We found the cache file, so we will load that instead

                using Stream stream = File.Open(cacheFile, FileMode.Open);
                // The binder rejects any other type, and LoadTree turns that rejection into a
                // false result.
                var binaryFormatter = new BinaryFormatter { Binder = new TreeNodeSerializationBinder() };
                var newTreeNodes =
                    binaryFormatter.Deserialize(stream) as IEnumerable<TreeNode> ?? Array.Empty<TreeNode>();
                var newTreeNodesArray = newTreeNodes.ToArray();
                tree.Nodes.AddRange(newTreeNodesArray);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        // Only lets the tree cache bring back tree nodes and their drawing data
        private sealed class TreeNodeSerializationBinder : SerializationBinder
        {
            /// <summary>
            /// Accepts TreeNode types by prefix, OwnerDrawPropertyBag, a List of TreeNode and
            /// System.Drawing types, and resolves each from the name and assembly given in the
            /// stream. Any other type throws SerializationException.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName.StartsWith("System.Windows.Forms.TreeNode", StringComparison.Ordinal) ||
                    typeName == "System.Windows.Forms.OwnerDrawPropertyBag" ||
                    typeName.StartsWith("System.Collections.Generic.List`1[[System.Windows.Forms.TreeNode,", StringComparison.Ordinal) ||
                    typeName.StartsWith("System.Drawing.", StringComparison.Ordinal))
                {
                    return Type.GetType(typeName + ", " + assemblyName);
                }

                throw new SerializationException("Unexpected type in tree cache: " + typeName);
            }
        }

        private async Task ProcessImagesAsync(bool processAllImages, ProcessingType getImageTitleAndDescription)
        {
            SwitchAllButtons();
            btnGetImageCount.Enabled = false;
            timFlasher.Enabled = true;
            btnCancelQue.Enabled = true;
            btnCancelQue.Visible = true;
            timerResetTreeColour.Interval = 5000;
            timerResetTreeColour.Start();
            // The tree walk runs on the thread pool; the label updates it makes go through
            // UpdateGui.
            await Task.Run(() =>
            {
                foreach (TreeNode node in treImages.Nodes)
                {
                    ProcessTreeNodeAndAddToQue(node, processAllImages);
                }
            });
            var newProcessing = new Processing();
            var selectedOption = ProcessingType.Keywords;
            if (cmbProcessType.SelectedItem is ProcessingType item)
            {
                selectedOption = item;
            }

            // processAllImages decides both which files are queued and the first argument of
            // ProcessImageQueue; the combo box choice decides what is generated.
            await newProcessing.ProcessImageQueue(processAllImages, ProcessImageCallBack, selectedOption);
            await UpdateTreeFromQueueAsync();
            if (FileErrors is { Count: > 0 })
                MessageBox.Show(FileErrors.Count.ToString());
            // Toggles the buttons back after the earlier toggle; btnGetImageCount is set on its
            // own because it is switched off separately at the start.
            SwitchAllButtons();
            btnGetImageCount.Enabled = true;
        }

        private void FrmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Ends the message loop, so closing the main form exits the program even when other
            // forms are still open.
            Application.Exit();
        }

        /// <summary>
        /// Runs every 2000 ms. When nothing is active and nothing is left to process, it stops
        /// itself, resets the status text, hides Cancel, clears the cache if a failure was flagged,
        /// enables all buttons and starts the colour reset. Otherwise the status light alternates
        /// and the label shows the queue counts.
        /// </summary>
        private async void timFlasher_Tick(object sender, EventArgs e)
        {
            var imageFileName = "bullet_ball_glass_green.png";
            var displayImage = Resources.bullet_ball_glass_green;
            string processingText;
            var activeItemCount = Queue.GetActiveItemCount();
            var itemToProcessCount = Queue.GetProcessItemCount();
            if (activeItemCount == 0 && itemToProcessCount == 0)
            {
                timFlasher.Enabled = false;
                lblFileCount.Text = @"All files Processed";
                btnCancelQue.Enabled = false;
                btnCancelQue.Visible = false;
                if (_clearCache)
                {
                    await ClearCache();
                    _clearCache = false;
                }
                SwitchAllButtons(true);
                timerResetTreeColour.Interval = 5000;
                timerResetTreeColour.Start();
                return;
            }

            // The Tag records which bullet image is showing: green switches to red, and red or no
            // Tag switches to green.
            if (picStatusLight.Tag as string == "bullet_ball_glass_green.png")
            {
                imageFileName = "bullet_ball_glass_red.png";
                displayImage = Resources.bullet_ball_glass_red;
            }

            processingText =
                $@"To be Processed {Queue.GetUnprocessedItemCount()} Processing {Queue.GetProcessingItemCount()} UI items {Queue.GetProcessedItemCount()}";

            UpdateGui(() =>
            {
                picStatusLight.Tag = imageFileName;
                picStatusLight.Image = displayImage;
                lblFileCount.Text = processingText ?? "";
            });
        }

        private void btnCancelQue_Click(object sender, EventArgs e)
        {
            // Empties the whole queue; the next timFlasher tick then sees no work and resets the
            // status display.
            Queue.ClearImageQueue();

            SwitchAllButtons();
            btnGetImageCount.Enabled = true;
        }

        private async void btnProcessAll_Click(object sender, EventArgs e)
        {
            
            var selectedOption = ProcessingType.Keywords;
            if (cmbProcessType.SelectedItem is ProcessingType item)
            {
                selectedOption = item;
            }

            // true queues every existing file, including those already processed.
            await ProcessImagesAsync(true, selectedOption);
        }

        private void btnRefreshFolder_Click(object sender, EventArgs e)
        {
            // A plain rescan that never reads the cache; the checkbox decides whether the current
            // nodes are kept.
            PopulateTree(txtImageDirectory.Text, chkGetNewItems.Checked);
        }

        private async void btnProcessNew_Click(object sender, EventArgs e)
        {

            var selectedOption = ProcessingType.Keywords;
            if (cmbProcessType.SelectedItem is ProcessingType item)
            {
                selectedOption = item;
            }

            await ProcessImagesAsync(false, selectedOption);
        }

        private void txtImageDirectory_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Return)
            {
                // Pressing Enter rescans the typed folder, allowing the cache, but does not store
                // the path in the settings.
                txtImageDirectory.Text = txtImageDirectory.Text.Trim();
                PopulateTree(txtImageDirectory.Text, false, true);
                // Marking the key handled keeps the Enter out of the multiline text box.
                e.Handled = true;
            }
        }


        /// <summary>
        /// A slot is taken while each child's work is started and released as soon as it has been
        /// started, so the semaphore limits how these starts overlap with other users of the slots,
        /// not how long the work runs. Files go to Processing, folders recurse, and nodes whose
        /// path no longer exists are skipped.
        /// </summary>
        private async Task ProcessTreeViewNodesAndAddThemToTheImageProcessingQueAsync(TreeNodeCollection treeNodeCollection, bool ignoreAlreadyProcessed)
        {
            var tasks = new List<Task>();

            foreach (TreeNode node in treeNodeCollection)
            {
                await _semaphore.WaitAsync();
               
                
                if (File.Exists(node.Name))
                {
                    tasks.Add(Processing.ProcessSingleNodeAndAddItToTheImageProcessingQueAsync(node, ignoreAlreadyProcessed));
                }
                else if (Directory.Exists(node.Name))
                {
                    tasks.Add(ProcessTreeViewNodesAndAddThemToTheImageProcessingQueAsync(node.Nodes, ignoreAlreadyProcessed));
                }

                _semaphore.Release();
            }

            await Task.WhenAll(tasks);

            
        }

        public async Task ProcessKeywordImageQueueAsync()
        {
            var tasks = new List<Task>();
            timFlasher.Enabled = true;
            try
            {
                // Keeps starting jobs while the queue reports unprocessed items. Each Keywords job
                // takes a slot, which its continuation releases when the job ends, whether it
                // succeeded or failed.
                while (Queue.GetUnprocessedItemCount() > 0)
                {
                    await _semaphore.WaitAsync();
                    
                    var nextImageByStateAndType = Queue.GetImageByStateAndType(ImageProcessingState.Unprocessed, Queue.ProcessingType.Keywords);
                    if (nextImageByStateAndType == null)
                    {
                        // With no Keywords entry waiting, the slot is released before trying
                        // again.
                        _semaphore.Release();
                        continue;
                    }

                    // Changing the state before the job starts keeps the next pass of the loop
                    // from taking the same entry again.
                    nextImageByStateAndType.State = ImageProcessingState.UiBeingUpdated;
                    Queue.Update(nextImageByStateAndType);

                    Task task = Task.Run(() => ProcessAndApplyImageAsync(nextImageByStateAndType))
                        .ContinueWith(t =>
                        {
                            _semaphore.Release();

                            // Failures are logged here, and the continuation itself always
                            // completes normally, so WhenAll does not throw for a failed job.
                            if (t.Exception != null)
                            {
                                Console.WriteLine(t.Exception.Flatten());
                            }
                        }, TaskScheduler.Default);
                    tasks.Add(task);
                }

                await Task.WhenAll(tasks);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }


        private async Task ProcessAndApplyImageAsync(Image inImage)
        {
            // Reads the tags and GPS data; the returned image is what is written back to the
            // queue.
            var modifiedImage = await Processing.GetTagsAndGpsFromFileAsync(inImage).ConfigureAwait(false);

            // This state hands the entry to UpdateTreeFromQueueAsync.
            modifiedImage.State = ImageProcessingState.UiBeingUpdated;
            Queue.Update(modifiedImage);
        }

        private void timerResetTreeColour_Tick(object sender, EventArgs e)
        {
            ResetTreeColor();
            // Stopped after the first tick, so the timer acts as a one-shot delay that callers
            // restart with their own Interval.
            timerResetTreeColour.Stop();
        }

        private async void btnGetImageCount_Click(object sender, EventArgs e)
        {
            SwitchAllButtons();
            btnGetImageCount.Enabled = false;
            // Queues every file node still marked "(?)", so the count below includes them.
            await GetUnprocessedItemsFromTreeViewAsync(treImages.Nodes);
            int imageCount = Queue.GetUnprocessedItemCount();
            if (imageCount > 0)
            {
                var userResult = MessageBox.Show(
                    $@"You have {imageCount} images that need their keywords read.  Do you want to do that now?",
                    @"Read Keywords", MessageBoxButtons.YesNo);
                UpdateGui(() => { lblFileCount.Text = ""; });
                if (userResult == DialogResult.Yes)
                {
                    await ProcessKeywordImageQueueAsync();
                    await UpdateTreeFromQueueAsync();
                }
                else
                {
                    // Declining empties the whole queue, including any entries queued before this
                    // scan.
                    Queue.ClearImageQueue();
                }
            }
            else
            {
                MessageBox.Show($@"You have {imageCount} images that need their keywords read.", @"Read Keywords",
                    MessageBoxButtons.OK);
            }

            SwitchAllButtons();
            btnGetImageCount.Enabled = true;
        }

        private void FrmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            var cacheDirectory = new DirectoryInfo(Globals.AppCachePath);

            // Only cache files not accessed in the last three months are counted or deleted.
            long fileSizeSum = cacheDirectory.EnumerateFiles()
                .Where(file => file.LastAccessTime < DateTime.Now.AddMonths(-3))
                .Sum(file => file.Length);

            var sizeSuffixes = new[] { "B", "KB", "MB", "GB", "TB" };
            var suffixIndex = 0;
            // Integer division by 1024 for each step, so fractions are dropped: 3,500,000,000
            // bytes becomes 3,417,968 KB, then 3,337 MB, then 3 GB, and the prompt says "3 GB".
            while (fileSizeSum >= 1024 && suffixIndex < sizeSuffixes.Length - 1)
            {
                suffixIndex++;
                fileSizeSum /= 1024;
            }

            // No prompt is shown until the old files reach at least 1 GB, that is, suffix index 3.
            if (suffixIndex < 3)
                return;
            var userResult = MessageBox.Show(
                $@"Did you want to clear your cache of {fileSizeSum:0.##} {sizeSuffixes[suffixIndex]}?",
                @"Cache Size", MessageBoxButtons.YesNo);

            if (userResult != DialogResult.Yes)
                return;

            var files = cacheDirectory.GetFiles().ToList();
            var oldFiles = files.Where(file => file.LastAccessTime < DateTime.Now.AddMonths(-3));

            foreach (var file in oldFiles)
            {
                file.Delete();
            }
        }

        /// <summary>
        /// Deletes every file directly inside the cache folder. The work is synchronous, and the
        /// returned task is already complete.
        /// </summary>
        private static Task ClearCache()
        {
            var cacheDirectory = new DirectoryInfo(Globals.AppCachePath);
            var imageFiles = cacheDirectory.GetFiles().ToList();

            foreach (var file in imageFiles)
            {
                file.Delete();
            }

            return Task.CompletedTask;
        }

        private async void btnMoreImageDetails_Click(object sender, EventArgs e)
        {
            // Keeps the object handed to the dialog, so the node is rewritten from whatever the
            // dialog changed on it even if SelectedImage is replaced in the meantime.
            var detailsImage = SelectedImage;
            using var moreImageDetails = new FrmImageDetails(detailsImage);
            moreImageDetails.ShowDialog();

            // the dialog box might have added more keywords to the image, so we need to refresh the image details
            var nodes = treImages.Nodes.Find(detailsImage.FileName, true);
            if (nodes.Length > 0)
                await ApplyImageProcessedToNodeAsync(nodes[0], detailsImage);
            SaveTree();
            // Reloads the pane so that the changed keywords and title are shown.
            PopulateImageDetails(SelectedImage.FileName);
        }

        private void picImageDisplay_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // The Tag holds the path of the shown image; when the pane is cleared it is empty,
                // File.Exists fails and nothing opens.
                var imageFileName = picImageDisplay.Tag?.ToString();
                if (!File.Exists(imageFileName))
                    return;
                // "/select," makes Explorer open the folder with the file highlighted.
                var args = "/select, \"" + imageFileName + "\"";
                Process.Start("explorer.exe", args);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        private void picStatusLight_DoubleClick(object sender, EventArgs e)
        {
            // Forces every button on, which restores them if the toggling in SwitchAllButtons has
            // left them disabled.
            SwitchAllButtons(true);
        }

        /// <summary>
        /// Appends a timestamped entry to ErrorLog.txt beside the executable. Only an IOException
        /// while writing the log is reported, in a message box; other exceptions are not caught
        /// here.
        /// </summary>
        private void LogException(Exception ex)
        {
            try
            {
                string errorLogPath =
                    System.IO.Path.Combine(Application.StartupPath, "ErrorLog.txt");
                string exceptionMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Exception: {ex}\n";

                using (StreamWriter sw = File.AppendText(errorLogPath)) // Opens the file for appending
                {
                    sw.WriteLine(exceptionMessage);
                }
            }
            catch (IOException logEx)
            {
                // Handle the failure to log the exception, perhaps show a message box as a last resort
                MessageBox.Show($@"Failed to log exception: {logEx.Message}", @"Logging Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void treImages_Leave(object sender, EventArgs e)
        {
            var node = treImages.SelectedNode;
            // Greys the selection so it stays visible when the tree loses focus; a red failure
            // mark is kept.
            if (node == null || node.BackColor == Color.Red)
                return;
            node.BackColor = Color.DarkGray;
        }

        private void treImages_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            var node = treImages.SelectedNode;
            // Resets the outgoing selection's grey before the new node is selected, again leaving
            // red nodes red.
            if (node == null || node.BackColor == Color.Red)
                return;
            node.BackColor = Color.Transparent;
        }

        protected override void Dispose(bool disposing)
        {
            // components owns the two timers, so disposing it stops them along with the form.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the controls and wires every event handler. timFlasher ticks every
        /// 2000 ms, and both timers are added to components.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmMain));
            openFileDialog1 = new OpenFileDialog();
            folderBrowserDialog1 = new FolderBrowserDialog();
            timerResetTreeColour = new Timer(components);
            timFlasher = new Timer(components);
            treImages = new TreeView();
            panel1 = new Panel();
            lblFileCount = new Label();
            btnCancelQue = new Button();
            picStatusLight = new PictureBox();
            txtImageDirectory = new TextBox();
            picImageDisplay = new PictureBox();
            flowLayoutPanel1 = new FlowLayoutPanel();
            panKeywordHolder = new Panel();
            btnProcessAllImages = new Button();
            btnFolder = new Button();
            btnProcessNew = new Button();
            btnRefreshFolder = new Button();
            chkGetNewItems = new CheckBox();
            btnGetImageCount = new Button();
            btnMoreImageDetails = new Button();
            lblImageTitle = new Label();
            cmbProcessType = new ComboBox();
            panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picStatusLight).BeginInit();
            ((System.ComponentModel.ISupportInitialize)picImageDisplay).BeginInit();
            panKeywordHolder.SuspendLayout();
            SuspendLayout();
            // 
            // openFileDialog1
            // 
            openFileDialog1.FileName = "openFileDialog1";
            // 
            // timerResetTreeColour
            // 
            timerResetTreeColour.Tick += timerResetTreeColour_Tick;
            // 
            // timFlasher
            // 
            timFlasher.Interval = 2000;
            timFlasher.Tick += timFlasher_Tick;
            // 
            // treImages
            // 
            treImages.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            treImages.Location = new Point(39, 186);
            treImages.Margin = new Padding(0);
            treImages.Name = "treImages";
            treImages.ShowNodeToolTips = true;
            treImages.Size = new Size(502, 854);
            treImages.TabIndex = 8;
            treImages.BeforeSelect += treImages_BeforeSelect;
            treImages.AfterSelect += treImages_AfterSelect;
            treImages.Leave += treImages_Leave;
            treImages.MouseClick += TreImages_MouseClick;
            // 
            // panel1
            // 
            panel1.BackColor = Color.Transparent;
            panel1.Controls.Add(lblFileCount);
            panel1.Controls.Add(btnCancelQue);
            panel1.Controls.Add(picStatusLight);
            panel1.Location = new Point(39, 1043);
            panel1.Name = "panel1";
            panel1.Size = new Size(502, 45);
            panel1.TabIndex = 9;
            // 
            // lblFileCount
            // 
            lblFileCount.AutoSize = true;
            lblFileCount.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblFileCount.ForeColor = SystemColors.Control;
            lblFileCount.Location = new Point(139, 7);
            lblFileCount.Name = "lblFileCount";
            lblFileCount.Padding = new Padding(5);
            lblFileCount.Size = new Size(10, 35);
            lblFileCount.TabIndex = 1;
            // 
            // btnCancelQue
            // 
            btnCancelQue.BackColor = Color.DimGray;
            btnCancelQue.Cursor = Cursors.Hand;
            btnCancelQue.Enabled = false;
            btnCancelQue.FlatStyle = FlatStyle.Flat;
            btnCancelQue.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnCancelQue.ForeColor = SystemColors.ButtonFace;
            btnCancelQue.Location = new Point(42, 5);
            btnCancelQue.Name = "btnCancelQue";
            btnCancelQue.Padding = new Padding(5);
            btnCancelQue.Size = new Size(91, 36);
            btnCancelQue.TabIndex = 2;
            btnCancelQue.Text = "Cancel";
            btnCancelQue.UseVisualStyleBackColor = false;
            btnCancelQue.Visible = false;
            btnCancelQue.Click += btnCancelQue_Click;
            // 
            // picStatusLight
            // 
            picStatusLight.Image = (System.Drawing.Image)resources.GetObject("picStatusLight.Image");
            picStatusLight.Location = new Point(3, 9);
            picStatusLight.Name = "picStatusLight";
            picStatusLight.Size = new Size(33, 36);
            picStatusLight.TabIndex = 0;
            picStatusLight.TabStop = false;
            picStatusLight.DoubleClick += picStatusLight_DoubleClick;
            // 
            // txtImageDirectory
            // 
            txtImageDirectory.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            txtImageDirectory.Location = new Point(106, 134);
            txtImageDirectory.Margin = new Padding(5);
            txtImageDirectory.Multiline = true;
            txtImageDirectory.Name = "txtImageDirectory";
            txtImageDirectory.Size = new Size(435, 36);
            txtImageDirectory.TabIndex = 10;
            txtImageDirectory.Text = @"D:\To process\Working";
            txtImageDirectory.KeyPress += txtImageDirectory_KeyPress;
            // 
            // picImageDisplay
            // 
            picImageDisplay.BackColor = Color.Transparent;
            picImageDisplay.BorderStyle = BorderStyle.FixedSingle;
            picImageDisplay.Cursor = Cursors.Hand;
            picImageDisplay.Location = new Point(594, 198);
            picImageDisplay.Margin = new Padding(4);
            picImageDisplay.Name = "picImageDisplay";
            picImageDisplay.Size = new Size(1114, 729);
            picImageDisplay.SizeMode = PictureBoxSizeMode.Zoom;
            picImageDisplay.TabIndex = 11;
            picImageDisplay.TabStop = false;
            picImageDisplay.DoubleClick += picImageDisplay_DoubleClick;
            // 
            // flowLayoutPanel1
            // 
            flowLayoutPanel1.BackColor = SystemColors.Window;
            flowLayoutPanel1.BorderStyle = BorderStyle.FixedSingle;
            flowLayoutPanel1.Dock = DockStyle.Fill;
            flowLayoutPanel1.Location = new Point(0, 0);
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            flowLayoutPanel1.Size = new Size(1006, 88);
            flowLayoutPanel1.TabIndex = 12;
            // 
            // panKeywordHolder
            // 
            panKeywordHolder.BackColor = Color.White;
            panKeywordHolder.Controls.Add(flowLayoutPanel1);
            panKeywordHolder.Location = new Point(594, 1000);
            panKeywordHolder.Name = "panKeywordHolder";
            panKeywordHolder.Size = new Size(1006, 88);
            panKeywordHolder.TabIndex = 13;
            // 
            // btnProcessAllImages
            // 
            btnProcessAllImages.BackColor = Color.DimGray;
            btnProcessAllImages.BackgroundImageLayout = ImageLayout.None;
            btnProcessAllImages.Cursor = Cursors.Hand;
            btnProcessAllImages.FlatStyle = FlatStyle.Flat;
            btnProcessAllImages.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnProcessAllImages.ForeColor = SystemColors.ButtonFace;
            btnProcessAllImages.Location = new Point(1510, 13);
            btnProcessAllImages.Name = "btnProcessAllImages";
            btnProcessAllImages.Size = new Size(198, 53);
            btnProcessAllImages.TabIndex = 15;
            btnProcessAllImages.Text = "Process All images";
            btnProcessAllImages.UseVisualStyleBackColor = false;
            btnProcessAllImages.Click += btnProcessAll_Click;
            // 
            // btnFolder
            // 
            btnFolder.BackColor = Color.DimGray;
            btnFolder.Cursor = Cursors.Hand;
            btnFolder.FlatStyle = FlatStyle.Flat;
            btnFolder.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnFolder.ForeColor = SystemColors.ButtonFace;
            btnFolder.Location = new Point(135, 13);
            btnFolder.Name = "btnFolder";
            btnFolder.Size = new Size(198, 53);
            btnFolder.TabIndex = 16;
            btnFolder.Text = "Select Folder";
            btnFolder.UseVisualStyleBackColor = false;
            btnFolder.Click += BtnOpenFolder_Click;
            // 
            // btnProcessNew
            // 
            btnProcessNew.BackColor = Color.DimGray;
            btnProcessNew.Cursor = Cursors.Hand;
            btnProcessNew.FlatStyle = FlatStyle.Flat;
            btnProcessNew.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnProcessNew.ForeColor = SystemColors.ButtonFace;
            btnProcessNew.Location = new Point(356, 13);
            btnProcessNew.Name = "btnProcessNew";
            btnProcessNew.Size = new Size(198, 53);
            btnProcessNew.TabIndex = 17;
            btnProcessNew.Text = "Process New";
            btnProcessNew.UseVisualStyleBackColor = false;
            btnProcessNew.Click += btnProcessNew_Click;
            // 
            // btnRefreshFolder
            // 
            btnRefreshFolder.BackColor = Color.DimGray;
            btnRefreshFolder.Cursor = Cursors.Hand;
            btnRefreshFolder.FlatStyle = FlatStyle.Flat;
            btnRefreshFolder.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnRefreshFolder.ForeColor = SystemColors.ButtonFace;
            btnRefreshFolder.Location = new Point(837, 13);
            btnRefreshFolder.Name = "btnRefreshFolder";
            btnRefreshFolder.Size = new Size(198, 53);
            btnRefreshFolder.TabIndex = 18;
            btnRefreshFolder.Text = "Refresh Folder";
            btnRefreshFolder.UseVisualStyleBackColor = false;
            btnRefreshFolder.Click += btnRefreshFolder_Click;
            // 
            // chkGetNewItems
            // 
            chkGetNewItems.AutoSize = true;
            chkGetNewItems.BackColor = Color.Transparent;
            chkGetNewItems.Checked = true;
            chkGetNewItems.CheckState = CheckState.Checked;
            chkGetNewItems.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            chkGetNewItems.ForeColor = SystemColors.ButtonHighlight;
            chkGetNewItems.Location = new Point(568, 12);
            chkGetNewItems.Name = "chkGetNewItems";
            chkGetNewItems.Size = new Size(166, 29);
            chkGetNewItems.TabIndex = 19;
            chkGetNewItems.Text = "New Items only";
            chkGetNewItems.UseVisualStyleBackColor = false;
            // 
            // btnGetImageCount
            // 
            btnGetImageCount.BackColor = Color.DimGray;
            btnGetImageCount.Cursor = Cursors.Hand;
            btnGetImageCount.FlatStyle = FlatStyle.Flat;
            btnGetImageCount.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnGetImageCount.ForeColor = SystemColors.ButtonFace;
            btnGetImageCount.Location = new Point(1167, 12);
            btnGetImageCount.Name = "btnGetImageCount";
            btnGetImageCount.Size = new Size(198, 53);
            btnGetImageCount.TabIndex = 20;
            btnGetImageCount.Text = "Get Image Count";
            btnGetImageCount.UseVisualStyleBackColor = false;
            btnGetImageCount.Click += btnGetImageCount_Click;
            // 
            // btnMoreImageDetails
            // 
            btnMoreImageDetails.Location = new Point(603, 147);
            btnMoreImageDetails.Name = "btnMoreImageDetails";
            btnMoreImageDetails.Size = new Size(75, 23);
            btnMoreImageDetails.TabIndex = 22;
            btnMoreImageDetails.Text = @"More Info";
            btnMoreImageDetails.UseVisualStyleBackColor = true;
            btnMoreImageDetails.Visible = false;
            btnMoreImageDetails.Click += btnMoreImageDetails_Click;
            // 
            // lblImageTitle
            // 
            lblImageTitle.AutoSize = true;
            lblImageTitle.BackColor = Color.Transparent;
            lblImageTitle.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblImageTitle.ForeColor = SystemColors.Control;
            lblImageTitle.Location = new Point(725, 144);
            lblImageTitle.Name = "lblImageTitle";
            lblImageTitle.Size = new Size(0, 27);
            lblImageTitle.TabIndex = 23;
            // 
            // cmbProcessType
            // 
            cmbProcessType.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            cmbProcessType.FormattingEnabled = true;
            cmbProcessType.Location = new Point(568, 39);
            cmbProcessType.Name = "cmbProcessType";
            cmbProcessType.Size = new Size(250, 33);
            cmbProcessType.TabIndex = 24;
            // 
            // FrmMain
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            BackColor = SystemColors.ActiveCaptionText;
            BackgroundImage = (System.Drawing.Image)resources.GetObject("$this.BackgroundImage");
            BackgroundImageLayout = ImageLayout.Stretch;
            ClientSize = new Size(1754, 1131);
            Controls.Add(cmbProcessType);
            Controls.Add(lblImageTitle);
            Controls.Add(btnMoreImageDetails);
            Controls.Add(btnGetImageCount);
            Controls.Add(chkGetNewItems);
            Controls.Add(btnRefreshFolder);
            Controls.Add(btnProcessNew);
            Controls.Add(btnFolder);
            Controls.Add(btnProcessAllImages);
            Controls.Add(panKeywordHolder);
            Controls.Add(picImageDisplay);
            Controls.Add(txtImageDirectory);
            Controls.Add(panel1);
            Controls.Add(treImages);
            DoubleBuffered = true;
            Font = new Font("Microsoft Sans Serif", 7F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(3, 2, 3, 2);
            MaximizeBox = false;
            Name = "FrmMain";
            Text = @"MibeTec AI";
            FormClosing += FrmMain_FormClosing;
            FormClosed += FrmMain_FormClosed;
            Load += FormLoad;
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)picStatusLight).EndInit();
            ((System.ComponentModel.ISupportInitialize)picImageDisplay).EndInit();
            panKeywordHolder.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
