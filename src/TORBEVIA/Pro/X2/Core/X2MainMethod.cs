using System.Threading.Tasks;

namespace TORBEVIA.Pro.X2.Core {
    /// <summary>
    /// For internal use.
    /// </summary>
    public delegate Task<int> X2MainMethod<in T>(T api) where T : X2Program;
}
