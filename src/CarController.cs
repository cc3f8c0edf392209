using UnityEngine;

/// <summary>
/// Drives the player's car; a crash stops it against what it hit.
/// </summary>
public class CarController : MonoBehaviour
{
	private static CarController instance;
	public float speed = 100;
	public GameObject crashedInto;

	public static CarController getInstance()
	{
		return instance;
	}

	void Awake()
	{
		instance = this;
	}

	public void Crash(GameObject obstacle)
	{
		speed = 0;
		crashedInto = obstacle;
	}
}
