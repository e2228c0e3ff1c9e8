// Stand-in for the ACadSharp package (not served by the registry here): only the entity types and
// members MarkAudit calls.
using System.Collections.Generic;

namespace ACadSharp.Entities
{
    public abstract class Entity
    {
    }

    /// <summary>A single-line text. The attribute and multi-line text types derive from it.</summary>
    public class TextEntity : Entity
    {
        public string Value { get; set; }
        public XYZ InsertPoint { get; set; }
    }

    public class MText : TextEntity
    {
    }

    public class AttributeDefinition : TextEntity
    {
    }

    public class AttributeEntity : TextEntity
    {
    }

    /// <summary>A block reference. Its attribute values hang off it, not off the block's entities.</summary>
    public class Insert : Entity
    {
        public List<AttributeEntity> Attributes { get; } = new List<AttributeEntity>();

        public bool HasAttributes => Attributes.Count > 0;
    }
}
