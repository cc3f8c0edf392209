using UnityEngine;

/// <summary>
/// A blinker: its object shows while it plays.
/// </summary>
public class TurnLight : MonoBehaviour
{
	public void Play()
	{
		gameObject.SetActive(true);
	}

	public void Stop()
	{
		gameObject.SetActive(false);
	}
}
