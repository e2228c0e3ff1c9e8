/*
 * A modal dialog that asks whether to export every audited row or only the failing ones, and
 * whether to write a new file or append to an existing one. Each radio pair sits in its own panel,
 * so the two choices are independent. The choices reach the public properties only when OK is
 * clicked, so the caller reads them after ShowDialog returns OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MarkAudit
{
    /// <summary>
    /// CSV 내보내기 옵션 다이얼로그.
    ///   - 전체 결과 vs 불일치만
    ///   - 새 파일로 저장 vs 기존 파일에 누적(append)
    /// </summary>
    public class ExportOptionsForm : Form
    {
        /// <summary>
        /// Both flags start false and change only on OK, so a cancelled dialog leaves the defaults:
        /// all rows, new file.
        /// </summary>
        public bool FailOnly { get; private set; }
        public bool Append { get; private set; }

        /// <summary>
        /// The counts appear only in the radio labels and are not checked. For example, 120 and 7
        /// give "(120행, OK + FAIL)" and "(7행, FAIL 만 저장)".
        /// </summary>
        public ExportOptionsForm(int auditedCount, int failCount)
        {
            Text       = "CSV 내보내기 옵션";
            AutoScaleMode = AutoScaleMode.Dpi;
            Font       = new Font("맑은 고딕", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(440, 230);

            /* 1) 범위 그룹 */
            Panel scopeBox = new Panel { Left = 16, Top = 14, Width = 408, Height = 76,
                BorderStyle = BorderStyle.None };
            // new Font(Font, ...) builds on the form font set above, so that assignment must come
            // first.
            Label sLbl = new Label { Left = 0, Top = 0, Width = 400, Height = 20,
                Text = "■ 저장 범위", Font = new Font(Font, FontStyle.Bold),
                ForeColor = Color.DarkSlateBlue };
            RadioButton rbAll = new RadioButton { Left = 10, Top = 24, Width = 390, Height = 22,
                Text = "전체 검수 결과 (" + auditedCount + "행, OK + FAIL)",
                Checked = true };
            RadioButton rbFail = new RadioButton { Left = 10, Top = 48, Width = 390, Height = 22,
                Text = "불일치만 (" + failCount + "행, FAIL 만 저장)" };
            // Radio buttons are mutually exclusive only within one container, so this panel keeps
            // the scope choice apart from the mode choice.
            scopeBox.Controls.AddRange(new Control[] { sLbl, rbAll, rbFail });

            /* 2) 저장 방식 그룹 */
            Panel modeBox = new Panel { Left = 16, Top = 96, Width = 408, Height = 76,
                BorderStyle = BorderStyle.None };
            Label mLbl = new Label { Left = 0, Top = 0, Width = 400, Height = 20,
                Text = "■ 저장 방식", Font = new Font(Font, FontStyle.Bold),
                ForeColor = Color.DarkSlateBlue };
            RadioButton rbNew = new RadioButton { Left = 10, Top = 24, Width = 390, Height = 22,
                Text = "새 파일로 저장 (기본)", Checked = true };
            RadioButton rbAppend = new RadioButton { Left = 10, Top = 48, Width = 390, Height = 22,
                Text = "기존 파일에 누적 저장 (헤더 중복 안 됨, 검수일시 컬럼 포함)" };
            modeBox.Controls.AddRange(new Control[] { mLbl, rbNew, rbAppend });

            /* 3) 버튼 */
            Button btnOk = new Button { Left = 240, Top = 188, Width = 90, Height = 30,
                Text = "저장", BackColor = Color.LightYellow, Font = new Font(Font, FontStyle.Bold),
                DialogResult = DialogResult.OK };
            // Pressing Enter also clicks this button through AcceptButton, so the flags are copied
            // before DialogResult.OK closes the form.
            btnOk.Click += delegate
            {
                FailOnly = rbFail.Checked;
                Append = rbAppend.Checked;
            };
            Button btnCancel = new Button { Left = 336, Top = 188, Width = 90, Height = 30,
                Text = "취소", DialogResult = DialogResult.Cancel };
            // Escape maps to Cancel, which closes the form without copying the flags.
            AcceptButton = btnOk; CancelButton = btnCancel;

            this.Controls.AddRange(new Control[] { scopeBox, modeBox, btnOk, btnCancel });
        }
    }
}
