using UnityEngine;

/// <summary>
/// Follows a car's body; the first one awake, the player's, is Instance.
/// </summary>
public class SmoothFollow : MonoBehaviour
{
	public static SmoothFollow Instance;
	public GameObject carMain;
	/// <summary>The car's sideways speed.</summary>
	public float sideVelocity;

	void Awake()
	{
		if (!Instance) Instance = this;
	}
}
