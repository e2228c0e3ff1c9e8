/*
 * Collects .dwg drawings, listed one per grid row, and checks that the member mark in each file's
 * name matches the marks written inside the drawing. A drawing can be added by picking folders or
 * files. Each one gets an AuditResult in _results and a grid row whose Tag points at that result.
 * The audit runs AuditOneFile for one result at a time on a worker thread, then writes the
 * result's fields back into its tagged row. AuditOneFile reads the drawing with ACadSharp, gathers
 * its text and picks up to three marks: a BOM heading, a DETAIL title and the lowest standalone
 * mark. It compares each one's base with the file-name mark. Audited results can then be written
 * to a new CSV file or appended to an existing one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;

namespace MarkAudit
{
    /// <summary>
    /// The main window. It keeps _results and the grid rows one to one, each row's Tag holding its
    /// result, and it runs the audit one file at a time.
    /// </summary>
    public class MainForm : Form
    {
        // 사용기한 (이 날짜까지 사용 가능)
        public static readonly DateTime ExpiryDate = new DateTime(2026, 12, 31);

        // 도면 윤곽 안 텍스트에서 넘버 추출 (예: "MCM-AS100", "MCM-B100", "SSB-SS02", "CH1B-SSE100")
        private static readonly Regex MarkInside = new Regex(
            @"\b([A-Z][A-Z0-9]*-[A-Z0-9]*\d+)\b",
            RegexOptions.Compiled);

        // 파일명에서: 여러 줄 걸침("-" 바로 다음에 줄바꿈)도 안전하게 매치, "-" 사이에 공백 허용
        // 예: "08 MCM-A  \nS100" / "CH1T-SSA300" / "A01 MCM - B100 A"
        private static readonly Regex KeyPattern = new Regex(
            @"\b([A-Z][A-Z0-9]*)\s*-\s*([A-Z0-9]*\d+(?:\s*-\s*\d+)?)\b",
            RegexOptions.Compiled);

        // 윤곽 밖 단독 줄 (도면 타이틀 형식: "CH1B-RC100 - DETAIL OF..." 같은 것 제외)
        private static readonly Regex StandaloneKeyPattern = new Regex(
            @"^\s*([A-Z][A-Z0-9]*-[A-Z0-9]*\d+(?:\s*-\s*\d+)?)\s*$",
            RegexOptions.Compiled);

        // UI
        private ListBox _folderList;
        private Button _btnAdd;
        private Button _btnRemoveFolder;
        private Button _btnClearFolders;
        private Button _btnRefresh;
        private Button _btnAudit;
        private Button _btnExportCsv;
        private Label _statusLabel;
        /// <summary>
        /// The progress bar and its counter label are visible only while an audit runs, and both
        /// are hidden again at its end or on refresh.
        /// </summary>
        private ProgressBar _progressBar;
        private Label _progressLabel;
        private DataGridView _grid;
        /// <summary>
        /// The menu currently shown by the add button, kept so that the next click can dispose it
        /// before building a new one.
        /// </summary>
        private ContextMenuStrip _addMenu;

        /// <summary>
        /// Holds one result per added drawing, in the order the drawings were added, and the audit
        /// walks it in that order. A result is only ever added or removed together with its tagged
        /// grid row, so the count here equals the grid's row count.
        /// </summary>
        private List<AuditResult> _results = new List<AuditResult>();

        public MainForm()
        {
            // The title shows the version and the expiry date, and the footer repeats the date
            // with the days remaining.
            Text = "MarkAudit — 도면 부재 넘버 검수 v0.5    │    사용기한 ~ " + ExpiryDate.ToString("yyyy.MM.dd");
            AutoScaleMode = AutoScaleMode.Dpi;   // 글로벌 DPI 대응
            Font = new Font("맑은 고딕", 9f);
            ClientSize = new Size(1200, 720);
            MinimumSize = new Size(1100, 650);
            StartPosition = FormStartPosition.CenterScreen;

            // Every control is created and wired in BuildUI, and none exists before this call.
            BuildUI();
        }

        /// <summary>
        /// Controls sit at fixed pixel positions. Only the grid has anchors, so resizing the window
        /// stretches the grid while everything else stays where it is.
        /// </summary>
        private void BuildUI()
        {
            var lblTop = new Label
            {
                Left = 10, Top = 10, Width = 400, Height = 18,
                Text = "검수 폴더 (여러 개 추가 가능):",
                Font = new Font(Font, FontStyle.Bold)
            };

            _folderList = new ListBox
            {
                Left = 10, Top = 30, Width = 950, Height = 75,
                Font = new Font("Consolas", 9),
                SelectionMode = SelectionMode.MultiExtended
            };

            // [+ 추가 ▼] 버튼 — 클릭 시 폴더/파일 선택 메뉴 드롭다운
            _btnAdd = new Button
            {
                Left = 970, Top = 30, Width = 110, Height = 30,
                Text = "+ 추가  ▼",
                BackColor = Color.LightSkyBlue,
                Font = new Font(Font, FontStyle.Bold)
            };
            _btnAdd.Click += OnAddButtonClick;

            _btnRemoveFolder = new Button
            {
                Left = 970, Top = 62, Width = 110, Height = 22,
                Text = "선택 제거"
            };
            _btnRemoveFolder.Click += OnRemoveFolderClick;

            _btnClearFolders = new Button
            {
                Left = 970, Top = 85, Width = 110, Height = 22,
                Text = "전체 삭제"
            };
            _btnClearFolders.Click += OnClearFoldersClick;

            _btnRefresh = new Button
            {
                Left = 970, Top = 108, Width = 110, Height = 22,
                Text = "↻ 새로고침",
                BackColor = Color.LavenderBlush
            };
            _btnRefresh.Click += OnRefreshClick;

            _btnAudit = new Button
            {
                Left = 1090, Top = 30, Width = 100, Height = 50,
                Text = "검수 시작",
                BackColor = Color.LightYellow,
                Font = new Font(Font, FontStyle.Bold | FontStyle.Underline),
                Enabled = false
            };
            // The audit button starts disabled. UpdateStatus enables it once at least one drawing
            // row exists.
            _btnAudit.Click += OnAuditClick;

            _btnExportCsv = new Button
            {
                Left = 1090, Top = 82, Width = 100, Height = 25,
                Text = "CSV 내보내기", Enabled = false
            };
            _btnExportCsv.Click += OnExportCsvClick;

            _statusLabel = new Label
            {
                Left = 10, Top = 115, Width = 950, Height = 22,
                Text = "[+ 추가 ▼] 누르면 폴더/파일 선택 메뉴가 나옵니다. 추가 즉시 도면 목록이 아래 표에 표시됩니다.",
                ForeColor = Color.DarkBlue
            };

            _progressBar = new ProgressBar
            {
                Left = 10, Top = 140, Width = 1080, Height = 20,
                Style = ProgressBarStyle.Continuous,
                Visible = false
            };

            _progressLabel = new Label
            {
                Left = 1095, Top = 141, Width = 95, Height = 20,
                Font = new Font("Consolas", 9),
                ForeColor = Color.DarkGreen,
                Visible = false
            };

            _grid = new DataGridView
            {
                Left = 10, Top = 165, Width = 1180, Height = 520,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("맑은 고딕", 9),
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells
            };

            // 셀 텍스트가 길면 셀 안에서 자동 줄바꿈
            _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // 머리행 가운데 정렬
            _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            // The column Names are the keys the audit loop uses in Cells["..."]. Renaming a column
            // here without changing those lookups would throw when an audit writes its results.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "file", HeaderText = "파일명", Width = 240 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "fileMark", HeaderText = "파일명 부재", Width = 105 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "bom", HeaderText = "BOM 제목", Width = 105 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "title", HeaderText = "도면 타이틀", Width = 105 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "drawno", HeaderText = "DRAWNG NO.", Width = 105 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "status", HeaderText = "결과", Width = 70 });
            // This column fills whatever width the fixed-width columns leave over, and never
            // shrinks below 350 pixels, so long issue lists wrap inside the cell.
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "issues",
                HeaderText = "불일치 내역",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 350
            });

            var footer = new Label
            {
                Text = "※ 본 프로그램은 LANDANIA의 자산이므로 외부 반출 / 임의 변경을 금합니다.",
                Left = 10, Top = 695, Width = 800, Height = 22,
                ForeColor = Color.Red,
                Font = new Font("맑은 고딕", 9, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Counts whole calendar days from today to the expiry date, and goes negative once
            // that date has passed. With 10 days left the label is red; with 45 days left it is
            // dark slate blue.
            int remainDays = (ExpiryDate.Date - DateTime.Now.Date).Days;
            var expiryLbl = new Label
            {
                Text = "사용 기한: " + ExpiryDate.ToString("yyyy.MM.dd") + "  (잔여 " + remainDays + "일)",
                Left = 820, Top = 695, Width = 370, Height = 22,
                ForeColor = remainDays <= 30 ? Color.Red : Color.DarkSlateBlue,
                Font = new Font("맑은 고딕", 9, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight
            };

            // Nothing is shown until the controls are added here, and the add order sets the
            // default z-order.
            Controls.AddRange(new Control[] {
                lblTop, _folderList, _btnAdd, _btnRemoveFolder, _btnClearFolders,
                _btnRefresh, _btnAudit, _btnExportCsv,
                _statusLabel, _progressBar, _progressLabel, _grid, footer, expiryLbl
            });
        }

        // ---------- [+ 추가 ▼] 버튼 → 폴더/파일 선택 메뉴 드롭다운 ----------
        private void OnAddButtonClick(object sender, EventArgs e)
        {
            // A new menu is built on every click, and the previous one is disposed. It is shown just
            // below the button.
            _addMenu?.Dispose();
            var menu = _addMenu = new ContextMenuStrip();
            menu.Font = Font;

            menu.Items.Add("폴더 선택  —  선택한 폴더 안의 모든 .dwg 추가 (다중 선택 가능)",
                null, OnAddFoldersClick);
            menu.Items.Add("파일 선택  —  개별 .dwg 파일 직접 선택",
                null, OnAddFilesClick);

            // 버튼 바로 아래 표시
            menu.Show(_btnAdd, 0, _btnAdd.Height);
        }

        private void OnAddFoldersClick(object sender, EventArgs e)
        {
            List<string> picked;
            using (var fb = new FolderPickForm())
            {
                // The chosen folders are read before the using block disposes the picker.
                if (fb.ShowDialog(this) != DialogResult.OK) return;
                picked = fb.SelectedFolders;
            }
            if (picked == null || picked.Count == 0) return;

            // These totals feed the summary message. A folder that fails to read counts in none of
            // them.
            int addedTotal = 0, dupTotal = 0, emptyFolders = 0;

            foreach (var folder in picked)
            {
                // 폴더 목록에 추가 (중복 체크)
                if (!_folderList.Items.Cast<string>().Any(s =>
                    string.Equals(s, folder, StringComparison.OrdinalIgnoreCase)))
                {
                    _folderList.Items.Add(folder);
                }

                // 그 폴더의 .dwg 즉시 추가 (폴더 직속 1단계만)
                string[] files;
                try
                {
                    // Subfolders are not searched. Paths are sorted with the default string
                    // comparer, which fixes the order of the new rows and so the audit order.
                    files = Directory
                        .GetFiles(folder, "*.dwg", SearchOption.TopDirectoryOnly)
                        .OrderBy(p => p)
                        .ToArray();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("폴더 읽기 오류: " + folder + "\n" + ex.Message,
                        "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // A read error for one folder is shown, and the loop moves on to the remaining
                    // folders.
                    continue;
                }

                if (files.Length == 0) { emptyFolders++; continue; }

                foreach (var f in files)
                {
                    // AddSingleFile returns false for a path already in _results. For example,
                    // re-adding a folder of 3 drawings after one was added alone gives 2 added and
                    // 1 duplicate.
                    if (AddSingleFile(f)) addedTotal++;
                    else dupTotal++;
                }
            }

            string msg = addedTotal + "개 도면 추가";
            if (dupTotal > 0) msg += ", " + dupTotal + "개는 이미 추가됨";
            if (emptyFolders > 0) msg += ", " + emptyFolders + "개 폴더는 .dwg 없음";
            // UpdateStatus must run first, because it enables the buttons from the new counts. Its
            // status text is then replaced by the summary, e.g. 5 added, 1 duplicate and 2 folders
            // without drawings.
            UpdateStatus();
            _statusLabel.Text = msg + ".";
        }

        private void OnAddFilesClick(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog
            {
                Title = "추가할 .dwg 파일 선택 (Ctrl+A 전체 / Ctrl·Shift 다중 선택)",
                Filter = "DWG 도면 (*.dwg)|*.dwg|모든 파일 (*.*)|*.*",
                Multiselect = true,
                CheckFileExists = true,
                ValidateNames = true
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                int added = 0, dup = 0;
                // 파일별 부모 폴더도 기록 (폴더 목록에 표시)
                var seenParents = new List<string>();
                foreach (var f in dlg.FileNames)
                {
                    // A duplicate file is skipped before its parent is looked at, so a duplicate
                    // never adds a folder entry.
                    if (!AddSingleFile(f)) { dup++; continue; }
                    added++;
                    string parent = Path.GetDirectoryName(f);
                    // The parent folder is recorded once: only if the list box lacks it and this
                    // batch has not already seen it, both compared without regard to case.
                    if (parent != null &&
                        !_folderList.Items.Cast<string>().Any(s =>
                            string.Equals(s, parent, StringComparison.OrdinalIgnoreCase)) &&
                        !seenParents.Any(s =>
                            string.Equals(s, parent, StringComparison.OrdinalIgnoreCase)))
                    {
                        seenParents.Add(parent);
                    }
                }

                // Parents are added after the loop, so the list-box check above only looks at
                // entries that existed before this batch.
                foreach (var p in seenParents) _folderList.Items.Add(p);

                UpdateStatus();
                // With no duplicates, the count text set by UpdateStatus stays as the status.
                if (dup > 0)
                    _statusLabel.Text = added + "개 도면 추가, " + dup + "개는 이미 추가됨 (스킵).";
            }
        }

        private void OnRemoveFolderClick(object sender, EventArgs e)
        {
            // 선택된 폴더 제거 + 해당 폴더의 도면까지 함께 제거
            var selected = _folderList.SelectedItems.Cast<string>().ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("제거할 폴더를 폴더 목록에서 선택하세요.");
                return;
            }
            // The selection was copied to a list first, because removing items from the list box
            // changes SelectedItems during the loop.
            foreach (var s in selected)
            {
                _folderList.Items.Remove(s);
                // Only files whose own directory equals this entry are removed. Files in its
                // subfolders, or listed under another parent entry, stay.
                RemoveFilesFromFolder(s);
            }
            UpdateStatus();
        }

        private void OnClearFoldersClick(object sender, EventArgs e)
        {
            // With no folder listed, no confirmation is shown and nothing is cleared.
            if (_folderList.Items.Count == 0) return;
            var confirm = MessageBox.Show(
                "모든 폴더를 목록에서 제거할까요?\n(폴더 자체는 삭제되지 않습니다)",
                "전체 삭제 확인", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (confirm != DialogResult.OK) return;

            _folderList.Items.Clear();
            // The grid and _results are cleared together to keep their rows and results one to
            // one.
            _grid.Rows.Clear();
            _results.Clear();
            UpdateStatus();
        }

        private void OnRefreshClick(object sender, EventArgs e)
        {
            // Unlike the clear button, this resets without asking. It also hides the progress
            // controls and disables both action buttons directly, instead of going through
            // UpdateStatus.
            _folderList.Items.Clear();
            _grid.Rows.Clear();
            _results.Clear();
            _progressBar.Visible = false;
            _progressLabel.Visible = false;
            _statusLabel.Text = "[+ 추가 ▼] 누르면 폴더/파일 선택 메뉴가 나옵니다. 추가 즉시 도면 목록이 아래 표에 표시됩니다.";
            _btnAudit.Enabled = false;
            _btnExportCsv.Enabled = false;
        }

        /// <summary>
        /// Adds a folder's top-level drawings in sorted order. A read error is reported and nothing
        /// is added. Duplicates are skipped silently, and no counts are reported.
        /// </summary>
        private void AddFilesFromFolder(string folder)
        {
            string[] files;
            try
            {
                // 폴더 직속 DWG만 추가 (서브폴더는 제외)
                files = Directory.GetFiles(folder, "*.dwg", SearchOption.TopDirectoryOnly)
                    .OrderBy(p => p).ToArray();
            }
            catch (Exception ex)
            {
                MessageBox.Show("폴더 읽기 오류: " + ex.Message, "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            foreach (var f in files) AddSingleFile(f);
        }

        // 파일 1개 추가 — 새로 추가되었으면 true, 중복(이미 추가됨)이면 false
        private bool AddSingleFile(string path)
        {
            // 같은 파일(경로 동일)이 이미 있으면 스킵 — 중복 추가 방지
            bool dup = _results.Any(r => string.Equals(r.FilePath, path, StringComparison.OrdinalIgnoreCase));
            // A path already present, compared without regard to case, adds no result and no row.
            if (dup) return false;

            string name = Path.GetFileName(path);
            // A null mark means the name had no recognisable mark. The row shows a placeholder,
            // and AuditOneFile later records this as an issue without opening the drawing.
            string fileMark = TryExtractFileMark(name);

            var r = new AuditResult
            {
                FilePath = path,
                FileName = name,
                FileMark = fileMark
            };
            _results.Add(r);

            // The seven values follow the column order set in BuildUI. The three drawing-mark
            // cells wait for an audit.
            int rowIdx = _grid.Rows.Add(name, fileMark ?? "(추출 실패)",
                "(검수 전)", "(검수 전)", "(검수 전)", "—", "");
            // The Tag links the row to its result object. The audit finds each result's row through
            // it, and RemoveFilesFromFolder the file's folder; rows without a Tag are skipped there.
            _grid.Rows[rowIdx].Tag = r;
            return true;
        }

        // 특정 폴더에 속한 파일을 _results / _grid 에서 제거
        private void RemoveFilesFromFolder(string folder)
        {
            // Rows are walked from the last to the first, so RemoveAt does not shift the indices
            // of rows not yet visited.
            for (int i = _grid.Rows.Count - 1; i >= 0; i--)
            {
                var r = _grid.Rows[i].Tag as AuditResult;
                if (r == null) continue;
                var parent = Path.GetDirectoryName(r.FilePath);
                if (parent != null && string.Equals(parent, folder, StringComparison.OrdinalIgnoreCase))
                {
                    // Removing the result together with its row keeps _results and the grid one to
                    // one.
                    _results.Remove(r);
                    _grid.Rows.RemoveAt(i);
                }
            }
        }

        // 목록 개수에 맞춰 status + 버튼 enabled 갱신
        private void UpdateStatus()
        {
            int folderCount = _folderList.Items.Count;
            // The drawing count comes from the grid. This is the same as _results.Count while the
            // two stay paired.
            int fileCount = _grid.Rows.Count;
            if (folderCount == 0)
                _statusLabel.Text = "[+ 추가 ▼] 누르면 폴더/파일 선택 메뉴가 나옵니다.";
            else
                _statusLabel.Text = "폴더 " + folderCount + "개, 도면 " + fileCount + "개 — [검수 시작] 누르세요.";

            _btnAudit.Enabled = fileCount > 0;
            // Export is allowed only after some result has been audited, so a fresh batch of added
            // files alone does not enable it.
            _btnExportCsv.Enabled = _results.Any(r => r.Audited);
        }

        /// <summary>
        /// Every button that can change the file list stays disabled until the loop ends, so
        /// _results and the grid rows cannot change across the awaits below.
        /// </summary>
        private async void OnAuditClick(object sender, EventArgs e)
        {
            if (_results.Count == 0) return;

            _btnAdd.Enabled = false;
            _btnRemoveFolder.Enabled = false;
            _btnClearFolders.Enabled = false;
            _btnRefresh.Enabled = false;
            _btnAudit.Enabled = false;
            _btnExportCsv.Enabled = false;

            // Every row is reset before any file is read, so leftovers from an earlier audit never
            // show next to new results.
            for (int i = 0; i < _grid.Rows.Count; i++)
            {
                _grid.Rows[i].Cells["bom"].Value = "(검수 중)";
                _grid.Rows[i].Cells["title"].Value = "(검수 중)";
                _grid.Rows[i].Cells["drawno"].Value = "(검수 중)";
                _grid.Rows[i].Cells["status"].Value = "—";
                _grid.Rows[i].Cells["issues"].Value = "";
                _grid.Rows[i].DefaultCellStyle.BackColor = Color.White;
            }

            _progressBar.Minimum = 0;
            // The maximum is the file count, so Value = i + 1 reaches it exactly on the last
            // file.
            _progressBar.Maximum = _results.Count;
            _progressBar.Value = 0;
            _progressBar.Visible = true;
            _progressLabel.Text = "0 / " + _results.Count;
            _progressLabel.Visible = true;

            var sw = System.Diagnostics.Stopwatch.StartNew();

            // 파일별로: 파싱 → UI 즉시 채움 → 다음 파일
            for (int i = 0; i < _results.Count; i++)
            {
                AuditResult r = _results[i];

                // The drawing is read on a thread-pool thread, so the window keeps repainting. The
                // continuation returns to the UI thread, which is why the controls below can be
                // touched directly.
                await Task.Run(() => AuditOneFile(r));

                // The row is found through its Tag, as a click on a column header may have sorted
                // the grid away from the order of _results.
                var row = _grid.Rows.Cast<DataGridViewRow>().First(x => x.Tag == r);
                // A mark that was not found shows as a placeholder, not as an empty cell.
                row.Cells["bom"].Value = r.BomMark ?? "(없음)";
                row.Cells["title"].Value = r.TitleMark ?? "(없음)";
                row.Cells["drawno"].Value = r.DrawNoMark ?? "(없음)";
                row.Cells["status"].Value = r.Status;
                row.Cells["issues"].Value = string.Join("; ", r.Issues);

                // 불일치 = 연한 핑크 배경, 일치 = 흰색 배경
                row.DefaultCellStyle.BackColor = r.IsOk ? Color.White : Color.MistyRose;

                // The progress bar, counter and status text update once per finished file.
                _progressBar.Value = i + 1;
                _progressLabel.Text = (i + 1) + " / " + _results.Count;
                _statusLabel.Text = "검수 중: " + r.FileName;
            }

            sw.Stop();

            _progressBar.Visible = false;
            _progressLabel.Visible = false;
            _btnAdd.Enabled = true;
            _btnRemoveFolder.Enabled = true;
            _btnClearFolders.Enabled = true;
            _btnRefresh.Enabled = true;
            _btnAudit.Enabled = true;
            // Export is enabled without a check, because every result has been audited by this
            // point.
            _btnExportCsv.Enabled = true;

            int okCount = _results.Count(x => x.IsOk);
            // Everything that is not OK counts as a mismatch, including files whose name had no
            // mark and drawings that could not be read.
            int ngCount = _results.Count - okCount;
            _statusLabel.Text = "검수 완료: 총 " + _results.Count + "장, 일치 " + okCount +
                ", 불일치 " + ngCount + ". 소요 " + sw.Elapsed.TotalSeconds.ToString("F1") + "초";

            if (ngCount == 0)
            {
                MessageBox.Show("전체 " + _results.Count + "장 검수 완료.\n\n모두 일치합니다 ✓",
                    "검수 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("검수 완료: 총 " + _results.Count + "장 중 " + ngCount +
                    "장 불일치.\n\n결과 표에서 빨간색 행을 확인하세요.\n[CSV 내보내기] 로 보고서 저장 가능.",
                    "불일치 발견", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---------- 추출 ----------

        private static string TryExtractFileMark(string fileName)
        {
            string nameNoExt = Path.GetFileNameWithoutExtension(fileName);
            // Uppercase only, and the whole mark must not sit inside a longer word. From "A01 MCM
            // - B100 A", "A01" fails since no hyphen follows it, and the match is "MCM" plus
            // "B100". A trailing page number is kept in the second group, so "MCM-AS100 - 1" gives
            // "MCM-AS100 - 1".
            var m = KeyPattern.Match(nameNoExt);
            if (!m.Success) return null;
            // Whitespace around the mark's own hyphen is dropped, so "MCM - B100" reads MCM-B100 as
            // in the drawing; line breaks in the rest collapse to single spaces, so the grid and CSV
            // show one line.
            return NormalizeSpaces(m.Groups[1].Value + "-" + m.Groups[2].Value);
        }

        // "MCM-AS100 - 1" 같은 형식에서 부재명만 비교 (베이스 추출)
        // 도면 윤곽 안에서 캡처된 값은 정규식이 부재명만 잡지만,
        // 향후 다른 출처에서 " - N" 붙은 값이 들어와도 안전하게 처리
        private static string ExtractBase(string key)
        {
            if (key == null) return null;
            // MarkInside allows no spaces around its hyphen. "MCM-AS100 - 1" therefore yields
            // "MCM-AS100", and the page suffix is dropped. With no match, the key comes back
            // unchanged, and the later comparison uses the whole string.
            Match m = MarkInside.Match(key);
            return m.Success ? m.Value : key;
        }

        // 앞뒤 공백 제거 후 줄바꿈/공백(\s) 연속을 단일 스페이스로 정규화
        private static string NormalizeSpaces(string s)
        {
            if (s == null) return null;
            // Trimming first means the regex below only collapses inner runs. "MCM-AS100\n- 1"
            // becomes "MCM-AS100 - 1".
            s = s.Trim();
            // 연속 공백 / 줄바꿈 / 탭 등 모든 공백 문자(\s)를 단일 스페이스로 정규화
            return Regex.Replace(s, @"\s+", " ");
        }

        // ---------- 도면 파싱 (ACadSharp) ----------

        private class TextItem
        {
            /// <summary>
            /// One piece of drawing text with its insertion point. The audit reads the Y coordinate
            /// to find the lowest standalone mark.
            /// </summary>
            public string Text;
            public double X;
            public double Y;
        }

        private static void AuditOneFile(AuditResult r)
        {
            // The result is marked audited before the early returns. Files whose name had no mark,
            // or whose drawing failed to read, therefore still count as audited and can be
            // exported.
            r.Audited = true;
            r.Issues.Clear();
            r.BomMark = r.TitleMark = r.DrawNoMark = null;

            // 파일명에서 부재 넘버를 못 찾았으면 정답 기준이 없으니 실패 처리
            if (r.FileMark == null)
            {
                r.Issues.Add("파일명에서 부재 넘버 추출 실패");
                return;
            }

            CadDocument doc;
            try
            {
                // The reader is disposed right after Read. The returned document stays usable for
                // the loops below.
                using (var reader = new DwgReader(r.FilePath))
                {
                    doc = reader.Read();
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name is recorded, so the grid cell stays short.
                r.Issues.Add("DWG 파싱 실패: " + ex.GetType().Name);
                return;
            }

            // 도면 모든 텍스트 수집
            // - 우리가 실제로 사용하는 타입(Attribute/Mtext/AttDef/Text)만 명시 추출
            // - Tolerance/Table 등은 ACadSharp가 무거운 파싱 후 예외를 던짐 → catch로 스킵
            var all = new List<TextItem>();
            // Every block record is walked, so text in model space, paper space and block
            // definitions is gathered. The order here decides which line counts as "first" in the
            // searches below.
            foreach (var block in doc.BlockRecords)
            {
                foreach (var ent in block.Entities)
                {
                    CollectText(ent, all);

                    // Attribute values belong to each Insert, not to the block definition's
                    // entities, so they are read from every insert separately.
                    if (ent is Insert ins && ins.HasAttributes)
                    {
                        foreach (AttributeEntity att in ins.Attributes)
                            CollectText(att, all);
                    }
                }
            }

            // 1) BOM 제목 줄 찾기: "DETAIL"이 없고 " - " 가 2개 이상인 첫 줄에서
            //    마지막 부재 번호를 채택
            // → " - " 가 0개 / 1개 인 줄은 무시
            foreach (var t in all)
            {
                // Steps 1 and 2 are split by the word DETAIL: this step skips such lines, and step
                // 2 only looks at them. The two marks therefore never come from the same text.
                string s = (t.Text ?? "").Trim();
                if (s.Length == 0) continue;
                if (s.IndexOf("DETAIL", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                int dashCount = 0;
                int ci = 0;
                // The search moves on 3 characters after each hit, so separators are never counted
                // twice. "MCM-B100 - A - 1" has 2 and is accepted, while "MCM-B100 - 1" has 1 and
                // is skipped.
                while ((ci = s.IndexOf(" - ", ci, StringComparison.Ordinal)) >= 0) { dashCount++; ci += 3; }
                if (dashCount < 2) continue;  // Mark - 도곽 구분(1) - 페이지(1) = 최소 2개 필요

                var ms = MarkInside.Matches(s);
                if (ms.Count > 0)
                {
                    // The last mark in the line is taken. A qualifying line with no mark does not
                    // stop the search; the next line is tried.
                    r.BomMark = ms[ms.Count - 1].Value;
                    break;
                }
            }

            // 2) 윤곽 안 도면 타이틀: "부재명 - 도면명(DETAIL OF ...)"
            foreach (var t in all)
            {
                // No trimming or empty check is needed here, because only texts containing DETAIL
                // get further. "CH1B-RC100 - DETAIL OF ..." yields "CH1B-RC100".
                string s = t.Text ?? "";
                if (s.IndexOf("DETAIL", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var ms = MarkInside.Matches(s);
                    if (ms.Count > 0)
                    {
                        r.TitleMark = ms[ms.Count - 1].Value;
                        break;
                    }
                }
            }

            // 3) 윤곽 밖 단독 줄(여러 줄 걸침·띄어쓰기 포함) - 도곽 하단 DRAWNG NO.
            //    Y 좌표가 가장 작은(=가장 아래) 텍스트를 채택
            var standalone = all
                .Where(t => StandaloneKeyPattern.IsMatch(t.Text))
                .OrderBy(t => t.Y).ToList();
            // The whole text must be a single mark with no spaces at its own hyphen, but it may
            // carry an optional " - N" page suffix and surrounding whitespace. Sorting by Y
            // ascending puts the lowest text first, and ties keep collection order. For example,
            // "MCM-AS100\n- 1" is stored as "MCM-AS100 - 1".
            if (standalone.Count > 0)
                r.DrawNoMark = NormalizeSpaces(StandaloneKeyPattern.Match(standalone[0].Text).Groups[1].Value);

            // 4) 비교 - 파일명 기준으로 찾은 BOM·도면 타이틀·DRAWNG NO. 가 모두 같아야 OK
            //    (각자 형식 다를 수 있어 베이스만 추출하여 비교 - " - 1" 같은 page marker 무시)
            string fileBase = ExtractBase(r.FileMark);

            // A mark that was not found adds no issue, so a drawing where none of the three marks
            // appear gets an empty issue list. The comparison is ordinal and case-sensitive.
            if (r.BomMark != null && ExtractBase(r.BomMark) != fileBase)
                r.Issues.Add("BOM제목=" + r.BomMark + " (≠ " + fileBase + ")");

            if (r.TitleMark != null && ExtractBase(r.TitleMark) != fileBase)
                r.Issues.Add("도면타이틀=" + r.TitleMark + " (≠ " + fileBase + ")");

            if (r.DrawNoMark != null && ExtractBase(r.DrawNoMark) != fileBase)
                r.Issues.Add("DRAWNG NO.=" + r.DrawNoMark + " (≠ " + fileBase + ")");
        }

        // 도면에서 텍스트가 들어있을 수 있는 엔티티 타입만 명시 처리
        // ACadSharp가 모르는 복잡한 엔티티(Tolerance / Table / Leader 등)는
        // 예외가 날 수 있어, 여기서는 우리가 쓰는 타입만 추출하여 회피
        private static void CollectText(Entity ent, List<TextItem> list)
        {
            // Only these four entity kinds give text. Any other entity leaves val null and adds
            // nothing.
            string val = null;
            double x = 0, y = 0;

            try
            {
                // The order matters only if an entity is more than one of these types. The first
                // matching branch wins.
                if (ent is AttributeEntity attr)          // 도곽 Attribute (Number 등)
                {
                    val = attr.Value;
                    x = attr.InsertPoint.X;
                    y = attr.InsertPoint.Y;
                }
                else if (ent is AttributeDefinition attd) // 블록 정의
                {
                    val = attd.Value;
                    x = attd.InsertPoint.X;
                    y = attd.InsertPoint.Y;
                }
                else if (ent is MText mtx)                // 메모 텍스트
                {
                    val = mtx.Value;
                    x = mtx.InsertPoint.X;
                    y = mtx.InsertPoint.Y;
                }
                else if (ent is TextEntity txt)           // 일반 Text
                {
                    val = txt.Value;
                    x = txt.InsertPoint.X;
                    y = txt.InsertPoint.Y;
                }
            }
            catch
            {
                // 라이브러리가 처리 못하는 특정 엔티티 인스턴스만 우회 — 안전망
            }

            // Empty or null values are dropped, so every collected item has non-null text. The
            // standalone-mark search relies on this.
            if (!string.IsNullOrEmpty(val))
                list.Add(new TextItem { Text = val, X = x, Y = y });
        }

        // ---------- CSV ----------

        private void OnExportCsvClick(object sender, EventArgs e)
        {
            // Nothing happens until some result has been audited. The button is normally disabled
            // before that anyway.
            if (!_results.Any(r => r.Audited)) return;

            int auditedCount = _results.Count(r => r.Audited);
            // Failures are counted among audited results only, and the options form shows both
            // counts.
            int failCount = _results.Count(r => r.Audited && !r.IsOk);

            using (var optForm = new ExportOptionsForm(auditedCount, failCount))
            {
                if (optForm.ShowDialog(this) != DialogResult.OK) return;

                bool failOnly = optForm.FailOnly;
                bool append   = optForm.Append;

                // An export limited to failures, with no failures present, stops before any file
                // dialog opens.
                if (failOnly && failCount == 0)
                {
                    MessageBox.Show("불일치 부재가 없어 저장할 행이 없습니다.",
                        "내보내기", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string path;
                // Append mode uses an open dialog that does not require the file to exist, so a
                // new name can be typed, and that file is then created.
                if (append)
                {
                    using (var ofd = new OpenFileDialog
                    {
                        Title = "누적 저장할 CSV 파일 선택 (없으면 그 자리에 새로 만듭니다)",
                        Filter = "CSV 파일 (*.csv)|*.csv",
                        CheckFileExists = false,
                        CheckPathExists = true,
                        FileName = "MarkAudit_누적.csv"
                    })
                    {
                        if (ofd.ShowDialog(this) != DialogResult.OK) return;
                        path = ofd.FileName;
                    }
                }
                else
                {
                    using (var sfd = new SaveFileDialog
                    {
                        Title = "새 CSV 파일로 저장",
                        Filter = "CSV 파일 (*.csv)|*.csv",
                        FileName = "MarkAudit_" + (failOnly ? "FAIL_" : "")
                                    + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv"
                    })
                    {
                        if (sfd.ShowDialog(this) != DialogResult.OK) return;
                        path = sfd.FileName;
                    }
                }

                var rows = failOnly
                    ? _results.Where(r => r.Audited && !r.IsOk).ToList()
                    : _results.Where(r => r.Audited).ToList();

                // An existing but empty file counts as absent. It gets a header and is
                // overwritten, not appended to.
                bool fileExists = File.Exists(path) && new FileInfo(path).Length > 0;
                // Append mode with a non-empty file adds rows without a header; append mode with
                // no file, and new-file mode, both write a header first.
                bool writeHeader = !(append && fileExists);

                var sb = new StringBuilder();
                if (writeHeader)
                    sb.AppendLine("폴더,파일명,파일명부재,BOM제목,도면타이틀,DRAWNG NO.,결과,불일치내역,검수일시");

                // One timestamp is used for every row in this export, so rows from one run share
                // the same time.
                string nowStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                foreach (var r in rows)
                {
                    // The folder column is the file's own directory, which lets appended runs from
                    // different folders be told apart.
                    sb.Append(Csv(Path.GetDirectoryName(r.FilePath))).Append(',');
                    sb.Append(Csv(r.FileName)).Append(',');
                    sb.Append(Csv(r.FileMark ?? "")).Append(',');
                    sb.Append(Csv(r.BomMark ?? "")).Append(',');
                    sb.Append(Csv(r.TitleMark ?? "")).Append(',');
                    sb.Append(Csv(r.DrawNoMark ?? "")).Append(',');
                    sb.Append(Csv(r.IsOk ? "OK" : "FAIL")).Append(',');
                    sb.Append(Csv(string.Join("; ", r.Issues))).Append(',');
                    sb.AppendLine(Csv(nowStr));
                }

                try
                {
                    // A new file starts with the UTF-8 byte-order mark requested here. Append mode
                    // adds to the existing file.
                    if (append && fileExists)
                        File.AppendAllText(path, sb.ToString(), new UTF8Encoding(true));
                    else
                        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("CSV 저장 실패:\n" + ex.Message +
                        "\n\n(파일이 다른 프로그램에서 열려 있는지 확인하세요.)",
                        "저장 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // There are three outcomes: appended to an existing file, created fresh in append
                // mode, or written as a new file.
                string modeMsg = append && fileExists ? "기존 파일에 누적"
                               : append ? "새 파일 생성 (누적용)" : "새 파일";
                string scopeMsg = failOnly ? "불일치 " + rows.Count + "행"
                                           : "전체 " + rows.Count + "행";
                MessageBox.Show("CSV 저장 완료\n\n" +
                    "파일: " + path + "\n" +
                    "방식: " + modeMsg + "\n" +
                    "범위: " + scopeMsg,
                    "내보내기", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private static string Csv(string s)
        {
            // Null and empty both become an empty field.
            if (string.IsNullOrEmpty(s)) return "";
            // Fields containing a comma, quote or newline are quoted, with inner quotes doubled.
            // For example, a"b,c becomes "a""b,c".
            if (s.Contains(",") || s.Contains("\"") || s.Contains("\n"))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }
    }
}
