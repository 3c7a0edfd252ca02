using System.Collections.Generic;

namespace DisplayManagerCore
{
    /// <summary>
    /// What a client needs to show a setting: range, choices, default and state.
    /// </summary>
    public class DisplayMeta
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool Enable { get; set; }
        public bool Visible { get; set; }
        public bool ReadOnly { get; set; }
        public int RangeMin { get; set; }
        public int RangeMax { get; set; }
        public int RangeStep { get; set; }
        public object DefaultValue { get; set; }
        public string DefaultValueString { get; set; }
        public List<string> PossibleValues { get; set; }
        public List<DisplayMeta> Compound { get; set; }
    }
}
