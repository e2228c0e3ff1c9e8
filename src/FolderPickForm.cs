/*
 * Shows a modal folder picker: a checkbox tree of drives whose subfolders are read only when a
 * node is first expanded. Pressing OK walks the loaded tree and gathers the full path of every
 * checked node into SelectedFolders, which stays null if the dialog is cancelled.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MarkAudit
{
    /// <summary>
    /// 폴더 다중 선택 다이얼로그.
    ///   - 드라이브부터 펼쳐 가며 체크박스로 여러 폴더 선택
    ///   - 하위 폴더는 처음 펼칠 때 읽음
    /// </summary>
    public class FolderPickForm : Form
    {
        /// <summary>
        /// Full paths of the checked folders; set when the user confirms with 확인.
        /// </summary>
        public List<string> SelectedFolders { get; private set; }

        private readonly TreeView _tree;

        public FolderPickForm()
        {
            Text       = "폴더 선택 (여러 개 체크 가능)";
            AutoScaleMode = AutoScaleMode.Dpi;
            Font       = new Font("맑은 고딕", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(440, 460);

            _tree = new TreeView { Left = 16, Top = 14, Width = 408, Height = 390, CheckBoxes = true };
            // BeforeExpand fires before the node opens, so the placeholder is swapped for real
            // subfolders before anything is shown.
            _tree.BeforeExpand += (s, e) => FillChildren(e.Node);
            foreach (string drive in Directory.GetLogicalDrives())
                _tree.Nodes.Add(NewFolderNode(drive, drive));

            Button btnOk = new Button { Left = 240, Top = 418, Width = 90, Height = 30,
                Text = "확인", BackColor = Color.LightYellow, Font = new Font(Font, FontStyle.Bold),
                DialogResult = DialogResult.OK };
            btnOk.Click += delegate
            {
                SelectedFolders = new List<string>();
                CollectChecked(_tree.Nodes);
            };
            Button btnCancel = new Button { Left = 336, Top = 418, Width = 90, Height = 30,
                Text = "취소", DialogResult = DialogResult.Cancel };
            AcceptButton = btnOk; CancelButton = btnCancel;

            this.Controls.AddRange(new Control[] { _tree, btnOk, btnCancel });
        }

        // A placeholder child makes the node expandable until its subfolders are read.
        private static TreeNode NewFolderNode(string text, string path)
        {
            var node = new TreeNode(text) { Tag = path };
            node.Nodes.Add(new TreeNode());
            return node;
        }

        private static void FillChildren(TreeNode node)
        {
            // Only the placeholder has a null Tag, so a node whose single child is a real
            // subfolder is not read again.
            if (node.Nodes.Count != 1 || node.Nodes[0].Tag != null) return;   // 이미 읽음
            node.Nodes.Clear();
            try
            {
                // If listing throws, the node is left with no children, so it no longer shows an
                // expand mark.
                foreach (string dir in Directory.GetDirectories((string)node.Tag).OrderBy(d => d))
                    node.Nodes.Add(NewFolderNode(Path.GetFileName(dir), dir));
            }
            catch
            {
                // 읽을 수 없는 폴더는 하위 없음으로 표시
            }
        }

        private void CollectChecked(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                // The placeholder's null Tag keeps it out of the list. Checking a parent does not
                // check its children, and a checked parent and a checked child are both added.
                if (node.Checked && node.Tag != null) SelectedFolders.Add((string)node.Tag);
                // Only nodes that have been loaded are visited, so folders that were never
                // expanded add nothing.
                CollectChecked(node.Nodes);
            }
        }
    }
}
