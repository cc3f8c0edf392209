/*
 * Holds the leaderboard type enum that MEMapInfo uses to tag a map.
 */
using UnityEngine;

public class MELeaderboardController : MonoBehaviour
{
	public enum Type { Facebook }
}
