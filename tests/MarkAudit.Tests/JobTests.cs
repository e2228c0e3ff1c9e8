/*
 * Runs each user job end to end on a shown MainForm: its private click handlers are invoked by
 * reflection through Ui, and each modal dialog they open is answered by a timer step inside
 * WithDialogs. Each test makes its own temp folder of drawings, written as UTF-8 text in the line
 * format DwgReader reads, then checks the grid columns, folder list, results list and status
 * label. The form and its dialogs share one message loop, so the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MarkAudit.Tests
{
    /// <summary>One test a job of JOBS.md, through MainForm's own handlers and the real dialogs.</summary>
    public class JobTests
    {
        /// <summary>
        /// Every mark agrees with file mark MCM-B100: the text at y 90 gives the title, and the
        /// drawing number comes from the ATTRIB at y 5 on the INSERT of the second block record;
        /// the standalone MCM-X999 at y 50 sits higher and is expected not to be picked.
        /// </summary>
        internal const string Matching = "TEXT 0 100 MCM-B100 - A - 1\nTEXT 0 90 MCM-B100 - DETAIL OF BEAM\nTEXT 500 50 MCM-X999\nBLOCK\nINSERT 0 0\nATTRIB 400 5 MCM-B100\n";
        /// <summary>
        /// Same marks in one block record, but the title text reads MCM-B200, so against file mark
        /// MCM-B100 a title issue is expected; MCM-B100 at y 5 is a plain TEXT here.
        /// </summary>
        internal const string OtherTitle = "TEXT 0 100 MCM-B100 - A - 1\nTEXT 0 90 MCM-B200 - DETAIL OF BEAM\nTEXT 400 5 MCM-B100\n";

        [Fact]
        public void Start_OpensTheMainWindowUntilTheDeadline()
        {
            Form opened = null;
            string title = null, labels = null;
            int columns = 0, folders = -1;
            // The single step takes the first form that opens, records what a MainForm shows, and
            // closes it so that the entry point returns.
            Ui.WithDialogs(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null), d =>
            {
                opened = d;
                if (d is MainForm main)
                {
                    title = main.Text;
                    columns = Ui.Grid(main).Columns.Count;
                    folders = Ui.Folders(main).Length;
                    labels = string.Join("|", main.Controls.OfType<Label>().Select(l => l.Text));
                }
                d.Close();
            });

            // Same date test as Main, so the test holds on both sides of the deadline: past it,
            // the form opened is the expiry message box.
            if (DateTime.Now.Date > MainForm.ExpiryDate.Date)
            {
                Assert.Equal("MessageBoxForm", opened.GetType().Name);
                return;
            }
            Assert.IsType<MainForm>(opened);
            Assert.Contains("사용기한 ~ 2026.12.31", title);
            Assert.Equal(7, columns);
            Assert.Equal(0, folders);
            Assert.Contains("LANDANIA", labels);
            // Remaining days are whole days from today to ExpiryDate, e.g. ten days before it the
            // label reads (잔여 10일).
            Assert.Contains("(잔여 " + (MainForm.ExpiryDate.Date - DateTime.Now.Date).Days + "일)", labels);
        }

        [Fact]
        public void AddFolders_AddsTheCheckedFoldersAndTheirTopLevelDrawings()
        {
            string withDwg = Ui.Folder("A01 MCM-B100.dwg", "", "plan.dwg", "");
            string empty = Ui.Folder("notes.txt", "");
            // A drawing in a subfolder must not be added: only a checked folder's top-level .dwg
            // files are expected.
            Directory.CreateDirectory(Path.Combine(withDwg, "sub"));
            File.WriteAllText(Path.Combine(withDwg, "sub", "A02 MCM-B200.dwg"), "");

            using (var form = Ui.NewMainForm())
            {
                Ui.WithDialogs(() => Ui.Click(form, "OnAddFoldersClick"), d =>
                {
                    var tree = d.Controls.OfType<TreeView>().Single();
                    foreach (var folder in new[] { withDwg, empty })
                    {
                        TreeNode node = tree.Nodes.Cast<TreeNode>().First(n => folder.StartsWith((string)n.Tag));
                        while ((string)node.Tag != folder)
                        {
                            node.Expand();
                            // Both sides get a trailing separator so that a node for …/ab does not
                            // match a target …/abc, which a plain prefix test would allow.
                            node = node.Nodes.Cast<TreeNode>().Single(n =>
                                (folder + Path.DirectorySeparatorChar).StartsWith((string)n.Tag + Path.DirectorySeparatorChar));
                        }
                        node.Checked = true;
                    }
                    Ui.Press(d, "확인");
                });

                Assert.Equal(new[] { "A01 MCM-B100.dwg", "plan.dwg" }, Ui.Column(form, "file"));
                Assert.Equal(new[] { "MCM-B100", "(추출 실패)" }, Ui.Column(form, "fileMark"));
                Assert.Equal(new[] { withDwg, empty }.OrderBy(f => f), Ui.Folders(form).OrderBy(f => f));
                // The folder without a .dwg is still listed, and the status line counts it as
                // having none.
                Assert.Equal("2개 도면 추가, 1개 폴더는 .dwg 없음.", Ui.Field<Label>(form, "_statusLabel").Text);
            }
        }

        [Fact]
        public void AddFiles_AddsThePickedFilesAndSkipsTheListedOnes()
        {
            string folder = Ui.Folder("A01 MCM-B100.dwg", "", "A02 MCM-B200.dwg", "");
            using (var form = Ui.NewMainForm())
            {
                // A01 is already listed, so picking both adds only A02 and reports one skipped;
                // their shared folder is listed once.
                Ui.Call(form, "AddSingleFile", Path.Combine(folder, "A01 MCM-B100.dwg"));
                Ui.WithDialogs(() => Ui.Click(form, "OnAddFilesClick"),
                    Ui.PickFiles(Path.Combine(folder, "A01 MCM-B100.dwg"), Path.Combine(folder, "A02 MCM-B200.dwg")));

                Assert.Equal(new[] { "MCM-B100", "MCM-B200" }, Ui.Column(form, "fileMark"));
                Assert.Equal(new[] { folder }, Ui.Folders(form));
                Assert.Equal("1개 도면 추가, 1개는 이미 추가됨 (스킵).", Ui.Field<Label>(form, "_statusLabel").Text);
            }
        }

        [Fact]
        public void RemoveFolders_DropsTheSelectedFoldersWithTheirFiles()
        {
            string first = Ui.Folder("A01 MCM-B100.dwg", "");
            string second = Ui.Folder("A02 MCM-B200.dwg", "");
            using (var form = Ui.NewMainForm())
            {
                Ui.Load(form, first, second);

                // Nothing selected: it says so and keeps the list.
                Ui.WithDialogs(() => Ui.Click(form, "OnRemoveFolderClick"), Ui.MessageBox());
                Assert.Equal(2, Ui.Grid(form).Rows.Count);

                Ui.Field<ListBox>(form, "_folderList").SelectedItem = first;
                // No dialog step here: with a folder selected the handler removes at once,
                // dropping its rows and results.
                Ui.Click(form, "OnRemoveFolderClick");
                Assert.Equal(new[] { second }, Ui.Folders(form));
                Assert.Equal(new[] { "A02 MCM-B200.dwg" }, Ui.Column(form, "file"));
                Assert.Equal(new[] { "A02 MCM-B200.dwg" },
                    Ui.Results(form).Select(r => r.FileName));
            }
        }

        [Fact]
        public void ClearAll_EmptiesAfterOkAndKeepsAfterCancel()
        {
            string folder = Ui.Folder("A01 MCM-B100.dwg", "");
            using (var form = Ui.NewMainForm())
            {
                Ui.Load(form, folder);

                // Clear asks first: Cancel keeps the folder and its row, OK empties folders, grid
                // and results.
                Ui.WithDialogs(() => Ui.Click(form, "OnClearFoldersClick"), Ui.MessageBox(DialogResult.Cancel));
                Assert.Single(Ui.Folders(form));
                Assert.Equal(1, Ui.Grid(form).Rows.Count);

                Ui.WithDialogs(() => Ui.Click(form, "OnClearFoldersClick"), Ui.MessageBox(DialogResult.OK));
                Assert.Empty(Ui.Folders(form));
                Assert.Equal(0, Ui.Grid(form).Rows.Count);
                Assert.Empty(Ui.Results(form));
            }
        }

        [Fact]
        public void Refresh_ResetsEverythingWithoutAsking()
        {
            string folder = Ui.Folder("A01 MCM-B100.dwg", "");
            using (var form = Ui.NewMainForm())
            {
                Ui.Load(form, folder);

                Ui.Click(form, "OnRefreshClick");

                Assert.Empty(Ui.Folders(form));
                Assert.Equal(0, Ui.Grid(form).Rows.Count);
                Assert.Empty(Ui.Results(form));
                Assert.False(Ui.Field<Button>(form, "_btnAudit").Enabled);
            }
        }

        [Fact]
        public void Audit_FillsTheGridAndGivesTheSameResultWhenRunAgain()
        {
            string folder = Ui.Folder("A01 MCM-B100.dwg", Matching, "A02 MCM-B100.dwg", OtherTitle);
            using (var form = Ui.NewMainForm())
            {
                Ui.Load(form, folder);
                // The program's message loop runs the audit's continuations on the UI thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

                // Both runs must give identical rows, so a second audit must not add issues again
                // or change any row.
                for (int run = 0; run < 2; run++)
                {
                    // WithDialogs pumps messages until the closing message box shows, so the audit
                    // has finished before the asserts.
                    Ui.WithDialogs(() => Ui.Click(form, "OnAuditClick"), Ui.MessageBox());

                    Assert.Equal(new[] { "OK", "FAIL" }, Ui.Column(form, "status"));
                    Assert.Equal(new[] { "MCM-B100", "MCM-B200" }, Ui.Column(form, "title"));
                    Assert.Equal(new[] { "", "도면타이틀=MCM-B200 (≠ MCM-B100)" }, Ui.Column(form, "issues"));
                    Assert.Equal(new[] { Color.White, Color.MistyRose },
                        Ui.Grid(form).Rows.Cast<DataGridViewRow>().Select(r => r.DefaultCellStyle.BackColor));
                }

                // Sorted by a click on the file name header, each row still gets its own file's result.
                Ui.Grid(form).Sort(Ui.Grid(form).Columns["file"], ListSortDirection.Descending);
                // After the descending sort A02 comes first, so statuses read FAIL then OK.
                Ui.WithDialogs(() => Ui.Click(form, "OnAuditClick"), Ui.MessageBox());
                Assert.Equal(new[] { "FAIL", "OK" }, Ui.Column(form, "status"));
            }
        }

        [Fact]
        public void ExportCsv_WritesNewThenAppendsWithOneHeader()
        {
            string folder = Ui.Folder("A01 MCM-B100.dwg", Matching, "A02 MCM-B100.dwg", OtherTitle);
            string csv = Path.Combine(folder, "out.csv");
            using (var form = Ui.NewMainForm())
            {
                Ui.Load(form, folder);
                // Audited directly, without the async audit click, so the export has marks and
                // statuses to write.
                foreach (var result in Ui.Results(form))
                    Ui.Call(form, "AuditOneFile", result);

                // Steps in order: the options dialog saved with its defaults, the save picker
                // given the CSV path, then the done message box.
                Ui.WithDialogs(() => Ui.Click(form, "OnExportCsvClick"),
                    d => Ui.Press(d, "저장"), Ui.PickFiles(csv), Ui.MessageBox());
                Ui.WithDialogs(() => Ui.Click(form, "OnExportCsvClick"),
                    d =>
                    {
                        Ui.Find<RadioButton>(d, "불일치만").Checked = true;
                        Ui.Find<RadioButton>(d, "기존 파일에 누적").Checked = true;
                        Ui.Press(d, "저장");
                    },
                    Ui.PickFiles(csv), Ui.MessageBox());

                byte[] bytes = File.ReadAllBytes(csv);
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
                string[] lines = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).TrimEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
                // One header, the OK and FAIL rows of the first export, and the FAIL row appended
                // by the second, with no second header.
                Assert.Equal(4, lines.Length);
                Assert.Equal("폴더,파일명,파일명부재,BOM제목,도면타이틀,DRAWNG NO.,결과,불일치내역,검수일시", lines[0]);
                Assert.StartsWith(folder + ",A01 MCM-B100.dwg,MCM-B100,MCM-B100,MCM-B100,MCM-B100,OK,,", lines[1]);
                Assert.StartsWith(folder + ",A02 MCM-B100.dwg,MCM-B100,MCM-B100,MCM-B200,MCM-B100,FAIL,도면타이틀=MCM-B200 (≠ MCM-B100),", lines[2]);
                // The appended row matches the first FAIL row in every field but the last, the
                // audit time.
                Assert.Equal(lines[2].Substring(0, lines[2].LastIndexOf(',')), lines[3].Substring(0, lines[3].LastIndexOf(',')));
            }
        }

        [Fact]
        public void ExportCsv_MismatchesOnlyWithNoneSaysSoAndWritesNothing()
        {
            string folder = Ui.Folder("A01 MCM-B100.dwg", Matching);
            using (var form = Ui.NewMainForm())
            {
                Ui.Load(form, folder);
                Ui.Call(form, "AuditOneFile", Ui.Results(form)[0]);

                // With only an OK result and mismatches only chosen, a message box comes instead
                // of the file picker.
                Ui.WithDialogs(() => Ui.Click(form, "OnExportCsvClick"),
                    d => { Ui.Find<RadioButton>(d, "불일치만").Checked = true; Ui.Press(d, "저장"); },
                    Ui.MessageBox());

                Assert.Single(Directory.GetFiles(folder));
            }
        }
    }
}
