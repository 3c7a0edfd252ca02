using System.Collections.Generic;

namespace DisplayManagerCore
{
    /// <summary>
    /// One setting as sent to client apps, and as received for a write (a compound's children in
    /// ValueCompound, addressed by Name).
    /// </summary>
    public class DisplaySetting
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public object Value { get; set; }
        public object ValueString { get; set; }
        public List<DisplaySetting> ValueCompound { get; set; }
        public DisplayMeta DisplayMeta { get; set; }
    }
}
