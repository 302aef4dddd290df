// Stand-in for UnityEngine.AssetBundle (the engine is not available here): no bundle format is read here,
// so a bundle loaded from any bytes is an empty one.
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly Object[] _assets = new Object[0];
        public static AssetBundle LoadFromMemory(byte[] binary) => new AssetBundle { name = "" };
        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();
    }
}
