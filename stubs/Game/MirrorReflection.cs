// Stand-in for the game's MirrorReflection (the game is not available here): a mirror's settings; nothing
// is rendered here.
using UnityEngine;

public class MirrorReflection : MonoBehaviour
{
	public enum NormalAxis { X, Y, Z }

	public NormalAxis surfaceNormal = NormalAxis.Y;
	public bool clipBehindSurface = true;
	public int reflectLayers = -1;
	public float renderDistanceMax = 20f;
	public int renderEveryNthFrame = 1;
	public float resolutionScale = 1f;
	public bool showLocalPlayer = true;
	public int textureSize = 256;
}
