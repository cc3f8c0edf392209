/*
 * Sums registered mission counts per category in a static dictionary.
 */
using System.Collections.Generic;
using DataModel.DataSpace;
using UnityEngine;

public class MissionManager : MonoBehaviour
{
	/// <summary>Progress per mission category.</summary>
	public static readonly Dictionary<MissionCategory, int> progress = new Dictionary<MissionCategory, int>();

	public static void RegisterEvent(MissionCategory category, int count)
	{
		int current;
		// A category not seen yet reads as 0, so registering 2 and then 3 gives 5.
		progress.TryGetValue(category, out current);
		progress[category] = current + count;
	}
}
