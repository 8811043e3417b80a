using System;

namespace g.weixin.card.entity
{
    /// <summary>
    /// Marks a card entity property that WxEntity_ext writes to JSON: Required refuses a null
    /// value, MaxLength (0 or less = no limit) refuses a longer string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class WxEntityAttribute : Attribute
    {
        public bool Required { get; set; }
        public int MaxLength { get; set; }
    }
}
