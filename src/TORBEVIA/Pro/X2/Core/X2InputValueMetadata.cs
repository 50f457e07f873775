/*
 * Holds descriptive data for one problem input value: its input and position, data type, content
 * type, inline content, content file name and name.
 */
using System;

namespace TORBEVIA.Pro.X2.Core
{
    /// <summary>
    /// Defines metadata of a problem input value.
    /// </summary>
    public class X2InputValueMetadata
    {
        public string? Input { get; set; }
        public int Index { get; set; }
        public X2DataType DataType { get; set; }

        public string? ContentType { get; set; }

        public string? NonFileContent { get; set; }
        public string? ContentFileName { get; set; }
        public string? Name { get; set; }
    }
}
