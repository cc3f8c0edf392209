/*
 * Forwards two UI button events to PAManager: one starts play, one opens PA.
 */
using UnityEngine;

public class PAButton : MonoBehaviour {

	// Use this for initialization
	void Start () {
	
	}

	public void OnPAButtonClick ()
	{
		PAManager.instance.OnPAButtonClick ();
	}

	public void OnPALaunch(){
		PAManager.launchPA ();
	}
}
