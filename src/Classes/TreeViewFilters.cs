/*
 * Walks every node of a WinForms TreeView recursively, treating each node's Tag as a delimited
 * list of keywords. TreeViewSearcher collects nodes whose Tag contains a word. TreeViewTagModifier
 * removes a word from node tags, saves the new keywords to the image file named by the node, and
 * raises NodeChanged for each changed node. The default delimiters differ: ',' for searching and
 * ';' for removal.
 */
using MibeTec.App.Win.Shared.Processed;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MibeTec.App.Win.Classes
{
    public class TreeViewSearcher
    {
        public List<TreeNode> FindNodesByWordInTag(TreeView treeView, string word, char delimiter = ',')
        {
            List<TreeNode> matchingNodes = new List<TreeNode>();

            foreach (TreeNode rootNode in treeView.Nodes)
            {
                 FindNodesByWordInTagRecursive(rootNode, word, delimiter, matchingNodes);
            }

            return matchingNodes;
        }
        private void FindNodesByWordInTagRecursive(TreeNode node, string word, char delimiter, List<TreeNode> matchingNodes)
        {
            // Matching is on whole tokens and is case-sensitive. For example, a Tag of "sea,sky"
            // matches "sky" but not "sk".
            if (node.Tag != null && node.Tag.ToString().Split(delimiter).Contains(word))
            {
                matchingNodes.Add(node);
            }

            foreach (TreeNode childNode in node.Nodes)
            {
                FindNodesByWordInTagRecursive(childNode, word, delimiter, matchingNodes);
            }

        }
    }
    public class TreeViewTagModifier
    {
        public event EventHandler? NodeChanged;
        /// <summary>
        /// Nodes are processed one after another, each file save being awaited before moving on.
        /// </summary>
        public async Task RemoveKeywordFromTags(TreeView treeView, string wordToRemove, char delimiter = ';')
        {
            foreach (TreeNode rootNode in treeView.Nodes)
            {
                await RemoveKeywordFromTagsRecursive(rootNode, wordToRemove, delimiter);
            }
        }

        private async Task RemoveKeywordFromTagsRecursive(TreeNode node, string wordToRemove, char delimiter)
        {
            // The substring test is only a quick filter. The split below decides, so a Tag of
            // "skyline" passes here but nothing is removed for "sky".
            if (node.Tag != null && node.Tag.ToString().Contains(wordToRemove!))
            {
                List<string> tagList = node.Tag.ToString().Split(delimiter).ToList();
                // Removes only the first occurrence when the word appears more than once.
                bool removed = tagList.Remove(wordToRemove!);

                if (removed)
                {
                    node.Tag = string.Join(delimiter.ToString(), tagList);
                    var list = node.Tag.ToString().Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    // The node's Name is used as the file path. Empty entries are dropped so the
                    // keyword list holds no blank items.
                    var selectedImage = new MibeTec.App.Win.Shared.Processed.Image { FileName = node.Name, IsFile = true, Keywords = list };
                    await Image.Processing.SaveKeywordsToFileAsync(Globals.ExifToolPath, selectedImage,false);
                    // The sender is the image object that was just saved, not the tree node.
                    NodeChanged?.Invoke(selectedImage, EventArgs.Empty);
                }
            }

            foreach (TreeNode childNode in node.Nodes)
            {
                await RemoveKeywordFromTagsRecursive(childNode, wordToRemove, delimiter);
            }

        }
    }
}
