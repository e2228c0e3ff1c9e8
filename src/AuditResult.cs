using System.Collections.Generic;

namespace MarkAudit
{
    /// <summary>
    /// 도면 1장의 검수 결과 (grid 의 한 행과 1:1).
    /// </summary>
    public class AuditResult
    {
        public string FilePath;
        public string FileName;
        public string FileMark;      // 파일명 부재 (추출 실패 시 null)
        public string BomMark;       // BOM 제목
        public string TitleMark;     // 도면 타이틀
        public string DrawNoMark;    // DRAWNG NO.
        public bool Audited;
        public List<string> Issues = new List<string>();

        // 불일치 내역이 없으면 OK
        public bool IsOk => Issues.Count == 0;
        public string Status => IsOk ? "OK" : "FAIL";
    }
}
