/*
 * Reports whether the device has any network reachability, not whether a server answers.
 */
using UnityEngine;

public class MECheckInternetConnection : MonoBehaviour
{
	public static bool Check()
	{
		return Application.internetReachability != NetworkReachability.NotReachable;
	}
}
