// Stand-in for the ACadSharp package (not served by the registry here): only the members MarkAudit
// calls. A drawing is read from the plain text format that DwgReader describes, not from binary DWG.
using System.Collections.Generic;
using ACadSharp.Tables;

namespace ACadSharp
{
    /// <summary>A read drawing: its block records in file order.</summary>
    public class CadDocument
    {
        public List<BlockRecord> BlockRecords { get; } = new List<BlockRecord>();
    }

    /// <summary>An insertion point; only X and Y are read.</summary>
    public struct XYZ
    {
        public double X;
        public double Y;
    }
}

namespace ACadSharp.Tables
{
    /// <summary>A block record and the entities it holds.</summary>
    public class BlockRecord
    {
        public List<Entities.Entity> Entities { get; } = new List<Entities.Entity>();
    }
}
