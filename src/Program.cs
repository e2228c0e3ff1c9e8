/*
 * Runs MainForm on the message loop, unless today's date is past MainForm.ExpiryDate, in which
 * case it shows an error box and exits instead.
 */
using System;
using System.Windows.Forms;

namespace MarkAudit
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // 사용기한이 지나면 실행하지 않음
            if (DateTime.Now.Date > MainForm.ExpiryDate.Date)
            {
                MessageBox.Show("사용기한(" + MainForm.ExpiryDate.ToString("yyyy.MM.dd") + ")이 지났습니다.",
                    "사용기한 만료", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Application.Run(new MainForm());
        }
    }
}
