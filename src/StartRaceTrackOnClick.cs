/*
 * Stores the scene name that MissionObserver loads to start a race.
 */
using UnityEngine;

public class StartRaceTrackOnClick : MonoBehaviour
{
	public static string raceToStartSceneName;
}
