// Stand-in for the game's LineBetweenTwoPoints (the game is not available here): draws a jagged lightning
// arc between two points on a line renderer.
using UnityEngine;

public class LineBetweenTwoPoints : MonoBehaviour
{
	// The arc's inner points are offset sideways by a seeded, strength-scaled jitter.
	public static void DrawLightningArc(LineRenderer line, Vector3 from, Vector3 to, int seed, float strength)
	{
		if (line == null) return;
		int count = Mathf.Max(2, line.positionCount);
		line.positionCount = count;
		var random = new System.Random(seed);
		for (int i = 0; i < count; i++)
		{
			float t = i / (float)(count - 1);
			Vector3 point = Vector3.Lerp(from, to, t);
			if (i > 0 && i < count - 1)
				point += new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f) * strength;
			line.SetPosition(i, point);
		}
	}
}
