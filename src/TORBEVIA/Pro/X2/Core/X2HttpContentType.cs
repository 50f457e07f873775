/*
 * Enumerates HTTP content kinds, with Unknown as the default value.
 */
namespace TORBEVIA.Pro.X2.Core {
    public enum X2HttpContentType {
        Unknown,
        String,
        Json,
        MultiPart,
    }
}
