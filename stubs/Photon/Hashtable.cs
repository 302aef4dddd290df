// Stand-in for ExitGames.Client.Photon.Hashtable (the networking library is not available here): the
// dictionary that carries room and player custom properties; a missing key reads as null.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
	public class Hashtable : Dictionary<object, object>
	{
		public new object this[object key]
		{
			get => TryGetValue(key, out object value) ? value : null;
			set => base[key] = value;
		}
	}
}
