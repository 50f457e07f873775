/*
 * Enumerates value kinds: null, several scalar kinds, arrays and objects.
 */
namespace TORBEVIA.Pro.X2.Core {
    public enum X2DataType {
        Null,
        String,
        File,
        Integer,
        Boolean,
        Decimal,
        Timestamp,
        Duration,
        Guid,
        Array,
        Object,
    }
}
