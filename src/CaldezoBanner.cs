using UnityEngine;

public class CaldezoBanner : MonoBehaviour
{
	/// <summary>Set while a PA challenge is being played.</summary>
	public static bool paAdHint;
}
