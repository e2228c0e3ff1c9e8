/*
 * Checks, through MainForm's static members called by reflection with no instance, how one
 * drawing's marks are read and compared with its file name's mark, and how CSV fields are quoted.
 */
using System.IO;
using Xunit;

namespace MarkAudit.Tests
{
    /// <summary>The rules the audit and the export rest on, through MainForm's own static members.</summary>
    public class RuleTests
    {
        [Theory]
        // parts-list title, drawing title and the lowest standalone mark (held only in an INSERT's attribute)
        [InlineData("A01 MCM-B100.dwg", JobTests.Matching, "MCM-B100|MCM-B100|MCM-B100|")]
        [InlineData("A01 MCM - B100.dwg", JobTests.Matching, "MCM-B100|MCM-B100|MCM-B100|")]
        [InlineData("A01 MCM-B100.dwg", JobTests.OtherTitle, "MCM-B100|MCM-B200|MCM-B100|도면타이틀=MCM-B200 (≠ MCM-B100)")]
        [InlineData("A01 MCM-B100.dwg", "AC1032 binary", "|||DWG 파싱 실패: InvalidDataException")]
        [InlineData("plan.dwg", JobTests.Matching, "|||파일명에서 부재 넘버 추출 실패")]
        public void AuditOneFile_ComparesTheDrawingsMarksWithTheFileName(string fileName, string drawing, string expected)
        {
            string path = Path.Combine(Ui.Folder(fileName, drawing), fileName);
            // The file mark comes from the form's own extraction, so a spaced dash still yields
            // MCM-B100, and plan.dwg yields none.
            var r = new AuditResult { FilePath = path, FileName = fileName, FileMark = (string)Ui.Call(null, "TryExtractFileMark", fileName) };

            // "AC1032 binary" is no drawing line, so reading throws and the test expects empty
            // marks with an issue naming InvalidDataException.
            Ui.Call(null, "AuditOneFile", r);

            Assert.True(r.Audited);
            Assert.Equal(expected, r.BomMark + "|" + r.TitleMark + "|" + r.DrawNoMark + "|" + string.Join("; ", r.Issues));
            // Status is OK exactly when the expected issue text after the last bar is empty.
            Assert.Equal(expected.EndsWith("|") ? "OK" : "FAIL", r.Status);
        }

        [Theory]
        [InlineData("MCM-B100", "MCM-B100")]
        [InlineData("a,b", "\"a,b\"")]
        [InlineData("a\"b", "\"a\"\"b\"")]
        [InlineData("a\nb", "\"a\nb\"")]
        public void Csv_QuotesFieldsWithACommaAQuoteOrANewline(string field, string expected)
        {
            Assert.Equal(expected, Ui.Call(null, "Csv", field));
        }
    }
}
