// Stand-in for the ACadSharp package (not served by the registry here). DwgReader reads a plain text
// drawing (UTF-8, one item a line) instead of binary DWG:
//   BLOCK                 starts a new block record (lines before the first BLOCK go into a first one)
//   TEXT x y value        a text; MTEXT and ATTDEF likewise; the value may hold spaces
//   INSERT x y            a block reference
//   ATTRIB x y value      an attribute of the last INSERT of the same record
// Blank lines are skipped; any other line throws InvalidDataException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace ACadSharp.IO
{
    public class DwgReader : IDisposable
    {
        private static readonly Dictionary<string, Func<TextEntity>> TextKinds =
            new Dictionary<string, Func<TextEntity>>
            {
                { "TEXT", () => new TextEntity() },
                { "MTEXT", () => new MText() },
                { "ATTDEF", () => new AttributeDefinition() },
                { "ATTRIB", () => new AttributeEntity() }
            };

        private readonly string _path;

        public DwgReader(string path)
        {
            _path = path;
        }

        public CadDocument Read()
        {
            var doc = new CadDocument();
            var record = new BlockRecord();
            doc.BlockRecords.Add(record);
            Insert lastInsert = null;

            foreach (string raw in File.ReadAllLines(_path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;

                // kind, x, y and the rest of the line as the value
                string[] part = line.Split(new[] { ' ' }, 4);
                double x = 0, y = 0;
                bool hasPoint = part.Length >= 3
                    && double.TryParse(part[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && double.TryParse(part[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y);

                if (line == "BLOCK")
                {
                    record = new BlockRecord();
                    doc.BlockRecords.Add(record);
                    lastInsert = null;
                }
                else if (part[0] == "INSERT" && hasPoint && part.Length == 3)
                {
                    lastInsert = new Insert();
                    record.Entities.Add(lastInsert);
                }
                else if (hasPoint && part.Length == 4 && TextKinds.ContainsKey(part[0])
                         && (part[0] != "ATTRIB" || lastInsert != null))
                {
                    TextEntity text = TextKinds[part[0]]();
                    text.Value = part[3];
                    text.InsertPoint = new XYZ { X = x, Y = y };
                    if (text is AttributeEntity attribute) lastInsert.Attributes.Add(attribute);
                    else record.Entities.Add(text);
                }
                else
                {
                    throw new InvalidDataException("Not a drawing line: " + line);
                }
            }
            return doc;
        }

        public void Dispose()
        {
        }
    }
}
