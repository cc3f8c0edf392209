/*
 * Holds the map category enum that MEMapsInfo filters its maps by.
 */
using UnityEngine;

public class MEMapsUITypeChoose : MonoBehaviour
{
	public enum Category { FreeRideAndMultiplayer }
}
