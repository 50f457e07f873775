/*
 * Holds a short name and content type for an output file.
 */
namespace TORBEVIA.Pro.X2.Core
{
    public class X2OutputFileOptions
    {
        public string ShortName { get; set; }
        public string ContentType { get; set; }
    }
}
