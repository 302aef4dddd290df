// Stand-in for the game's RoundDirector (the game is not available here): the round's extraction points and
// whether all are done (read by name).
using System.Collections.Generic;
using UnityEngine;

public class RoundDirector : MonoBehaviour
{
	public static RoundDirector instance;

	internal List<GameObject> extractionPointList = new List<GameObject>();
	private bool allExtractionPointsCompleted;

	private void Awake() { instance = this; }

	private void Update()
	{
		extractionPointList.RemoveAll(point => point == null);
		allExtractionPointsCompleted = extractionPointList.Count > 0 && extractionPointList.TrueForAll(point =>
		{
			ExtractionPoint extraction = point.GetComponent<ExtractionPoint>();
			return extraction != null && extraction.currentState == ExtractionPoint.State.Complete;
		});
	}
}
