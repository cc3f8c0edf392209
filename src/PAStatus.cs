using UnityEngine;

public class PAStatus : MonoBehaviour {

	public static int scoreWillShow = -1;//check if score will show in PA acreen at the end of 1vs1
	// Use this for initialization
	void Start () {
	
	}

	void OnDestroy() {
		// Submits a pending score once, then resets to -1 so it is not resent.
		if (scoreWillShow >= 0) {
			Debug.Log("Show score: " + scoreWillShow);
			PAManager.submitScore (scoreWillShow );
			scoreWillShow = -1;
			MEMissions.Is1vs1 = false;
		}
	}
}
