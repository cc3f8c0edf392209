/*
 * Bridges the game and a static Android Java class. Awake stores the singleton and the class
 * handle, then calls initPA after a one-second delay. Every static method goes through
 * jcMainActivity, so calling one before Awake throws. On resume with network, the PA avatar URL is
 * compared with the cached one. When they differ, the image is downloaded and cached in
 * PlayerPrefs.
 */
using UnityEngine;
using System.Collections;

public class PAManager : MonoBehaviour {

	public static PAManager instance = null;
	public GameObject gameView;
	public static AndroidJavaObject pa_android_controller;


	private const string MAIN_ACTIVITY = "com.mbizglobal.paunitylinking.PAPluginManager";
	private static AndroidJavaClass jcMainActivity;



	// Use this for initialization
	void Awake () {
		instance = this;
		jcMainActivity = new AndroidJavaClass("com.cyrevex.roadsmash.UnityPlayerNativeActivity");
		// The coroutine waits one second before calling initPA.
		StartCoroutine (InitPA ());
	}

	public void AddCash(string cash){
		// int.Parse throws on input that is not a number or is out of range, such as "abc"; "250"
		// adds 250.
		int amount = int.Parse (cash);
		DataOwnerSample.DataModel.Account.AddCash (amount);
	}

	/// <summary>
	/// Makes initBeforePlay run only on the first load of scene index 2.
	/// </summary>
	bool isInitializedFirstTime = false;

	void Start(){
		// Keeps this object across scene loads, so OnLevelWasLoaded and OnApplicationPause keep
		// firing.
		DontDestroyOnLoad(gameObject);
	}

	IEnumerator InitPA(){
		yield return new WaitForSeconds(1);
		jcMainActivity.CallStatic ( "initPA" );
	}

	void Update(){
	}

	public void ChallengeCanceled()
	{
		CaldezoBanner.paAdHint = false;
	}

	public void gameStart(string p){
		Debug.Log ("Game Start");
		PAGameStart ();
	}

	public static void launchPA ()
	{
		jcMainActivity.CallStatic ( "launchPA", DataOwnerSample.DataModel.Account.userName, "Money", (int)DataOwnerSample.DataModel.Account.Cash);
	}

	public static void playGame()
	{
		// setInfo is called first, so the name and cash are sent before gamePlay.
		jcMainActivity.CallStatic ( "setInfo", DataOwnerSample.DataModel.Account.userName, "Money", (int)DataOwnerSample.DataModel.Account.Cash);
		jcMainActivity.CallStatic ( "gamePlay", string.Empty );
	}

	public static void submitScore(int gameScore)
	{
		jcMainActivity.CallStatic ( "submitGameScore", gameScore);
	}


	public static string getPaAvatar ()
	{
		return jcMainActivity.CallStatic<string>( "getPAAvatar");
	}

	public void OnPAButtonClick (){
		playGame ();
	}

	private void PAGameStart (){
		CaldezoBanner.paAdHint = true;
		StartRaceTrackOnClick.raceToStartSceneName = "road_fb";
		var mapsInfo = MEMapsUIList.instance.mapsInfo;
		MEMapInfo[] maps = mapsInfo.GetMaps (MEMapsUITypeChoose.Category.FreeRideAndMultiplayer);
		// Needs at least five maps in this category; fewer throws IndexOutOfRangeException.
		MEMapInfo mapInfo = maps [4];
		mapInfo.category = MEMapsUITypeChoose.Category.FreeRideAndMultiplayer;
		mapInfo.mapId = DataModel.DataSpace.MapId.Map6;
		mapInfo.type = MELeaderboardController.Type.Facebook;
		MEMissions.Is1vs1 = true;
		MEMissions.mapInfo = mapInfo;
		MEMissions.currentMission = null;
		MEMissions.currentComplexity = null;
		MEMissions.currentComplexityLevel = MEMapInfo.ComplexityLevel.Any;
		MEMissions.type = MEMissions.Type.FreeRide;
		// All MEMissions fields are set before this call.
		MissionObserver.ShowMissionBuyOrStartRace ();
	}

	public void OnApplicationPause(bool pause) {
		// Without a connection, the avatar is neither requested nor downloaded.
		if ( !MECheckInternetConnection.Check() )
			return;
		if (!pause) {
			string userImgPA = getPaAvatar ();
			Debug.Log ("PA Avatar " + userImgPA);
		
			string userImg = PlayerPrefs.GetString ("RS_USER_IMG", string.Empty);
		
			// A download starts only when the URL has changed since the last successful download.
			if (userImgPA != userImg) {
				StartCoroutine (
				DownloadCoroutine (userImgPA,
			                  (Texture2D tex) => {
					if (tex != null) {
						// The URL is saved only after a successful download, so a failed download
						// is tried again on the next resume.
						PlayerPrefs.SetString ("RS_USER_IMG", userImgPA);
						// The PNG bytes are Base64-encoded so they can be kept as a PlayerPrefs
						// string.
						var b64 = System.Convert.ToBase64String (tex.EncodeToPNG ());
						PlayerPrefs.SetString ("RS_CACHE_IMG", b64);
					} else {
						Debug.Log ("None texture");
					}
				}));
			}
		}
	}

	public void OnLevelWasLoaded(int level){
		if(level == 2 && !isInitializedFirstTime){
			Debug.Log("LEVEL LOADED : " + level);
			isInitializedFirstTime = true;
			InitBeforePlay();

		}
	}

	private IEnumerator DownloadCoroutine(string url, System.Action<Texture2D> callback)
	{
		WWW www = new WWW(url);
		yield return www;
		// On any WWW error, the callback gets null instead of a texture.
		if (callback != null)
			callback( string.IsNullOrEmpty(www.error) ? www.texture : null );
	}

	public  bool HasNetwork(){
		return jcMainActivity.CallStatic<bool>("isOnline");
	}

	public static void CheckMbizEvent ()
	{
		jcMainActivity.CallStatic ( "handleMBizEvent");
	}

	public static void InitBeforePlay(){
		Debug.Log ( "INIT BEFORE PLAY" );
		jcMainActivity.CallStatic ( "initBeforePlay");
	}
}
