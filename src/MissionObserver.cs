/*
 * Loads the scene whose name StartRaceTrackOnClick last stored for the race.
 */
using UnityEngine;

public class MissionObserver : MonoBehaviour
{
	public static void ShowMissionBuyOrStartRace()
	{
		Application.LoadLevel(StartRaceTrackOnClick.raceToStartSceneName);
	}
}
