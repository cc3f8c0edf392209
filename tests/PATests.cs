/*
 * Checks how the PAManager object talks to the platform: when it initialises, what its buttons
 * send, what platform callbacks change, what happens on resume and level loads, and how bundle
 * info is read. RaceScene.Told is read as the platform calls made since its last read, joined with
 * '; ', so a test may call it once just to clear it.
 */
using System;
using System.IO;
using Android;
using UnityEngine;
using Xunit;

public class PATests
{
    [Fact]
    public void PAManager_InitialisesOneSecondAfterAwake_AndTheButtonsLaunchAndPlay()
    {
        var scene = new RaceScene();
        // Nothing at 0.98 s, initPA by 1.02 s, and nothing in two more seconds: one init about a
        // second after Awake.
        scene.Run(0.98f);
        Assert.Equal("", RaceScene.Told());
        scene.Run(0.04f);
        Assert.Equal("initPA()", RaceScene.Told());
        scene.Run(2);
        Assert.Equal("", RaceScene.Told());
        var button = scene.paManager.GetComponent<PAButton>();
        button.OnPALaunch();
        // Launch passes Ann, Money and 1000; the click passes the same values to setInfo before
        // gamePlay.
        Assert.Equal("launchPA(Ann, Money, 1000)", RaceScene.Told());
        button.OnPAButtonClick();
        Assert.Equal("setInfo(Ann, Money, 1000); gamePlay()", RaceScene.Told());
    }

    [Fact]
    public void PlatformCallbacks_StartThe1vs1Race_CancelIt_AndAddCash()
    {
        var scene = new RaceScene();
        MEMissions.currentMission = "mission";
        // gameStart sets up a 1vs1 free ride on map index 4 of FreeRideAndMultiplayer with the
        // Facebook leaderboard, drops the current mission, turns the ad hint on and loads road_fb.
        UnityPlayer.UnitySendMessage("PAManager", "gameStart", "");
        Assert.True(MEMissions.Is1vs1);
        Assert.Equal(DataModel.DataSpace.MapId.Map6, MEMissions.mapInfo.mapId);
        Assert.Same(MEMapsUIList.instance.mapsInfo.GetMaps(MEMapsUITypeChoose.Category.FreeRideAndMultiplayer)[4], MEMissions.mapInfo);
        Assert.Equal(MELeaderboardController.Type.Facebook, MEMissions.mapInfo.type);
        Assert.Null(MEMissions.currentMission);
        Assert.Equal(MEMissions.Type.FreeRide, MEMissions.type);
        Assert.True(CaldezoBanner.paAdHint);
        Assert.Equal("road_fb", Application.loadedLevelName);
        UnityPlayer.UnitySendMessage("PAManager", "ChallengeCanceled", "");
        Assert.False(CaldezoBanner.paAdHint);
        UnityPlayer.UnitySendMessage("PAManager", "AddCash", "250");
        // 250 added to a starting 1000; non-numeric text throws FormatException out of
        // UnitySendMessage and leaves 1250.
        Assert.Equal(1250, (int)scene.account.Cash);
        Assert.Throws<FormatException>(() => UnityPlayer.UnitySendMessage("PAManager", "AddCash", "abc"));
        Assert.Equal(1250, (int)scene.account.Cash);
    }

    [Fact]
    public void DestroyedPAStatus_SubmitsAPendingScoreOnce()
    {
        new RaceScene();
        MEMissions.Is1vs1 = true;
        PAStatus.scoreWillShow = 1234;
        // The stub's Destroy runs OnDestroy inside the call, so the submit is logged at once; the
        // score returns to -1, so a second status object submits nothing.
        UnityEngine.Object.Destroy(new GameObject("Status").AddComponent<PAStatus>().gameObject);
        Assert.Equal("submitGameScore(1234)", RaceScene.Told());
        Assert.Equal(-1, PAStatus.scoreWillShow);
        Assert.False(MEMissions.Is1vs1);
        UnityEngine.Object.Destroy(new GameObject("Status").AddComponent<PAStatus>().gameObject);
        Assert.Equal("", RaceScene.Told());
    }

    [Fact]
    public void Resume_CachesAChangedAvatar_NotAFailedOne_AndNothingOffline()
    {
        var scene = new RaceScene();
        var avatar = Path.Combine(RaceScene.PictureFolder, "test-avatar.png");
        File.WriteAllBytes(avatar, RaceScene.Png);
        UnityPlayerNativeActivity.avatar = "file://" + avatar;
        // Pause false is a resume: the changed avatar's URL goes to RS_USER_IMG and its bytes, as
        // Base64, to RS_CACHE_IMG.
        scene.paManager.SendMessage("OnApplicationPause", false);
        Assert.True(scene.RunUntil(() => PlayerPrefs.GetString("RS_USER_IMG") != "", 2, 20));
        Assert.Equal("file://" + avatar, PlayerPrefs.GetString("RS_USER_IMG"));
        Assert.Equal(Convert.ToBase64String(RaceScene.Png), PlayerPrefs.GetString("RS_CACHE_IMG"));

        // A missing file leaves both cached values unchanged half a second later.
        UnityPlayerNativeActivity.avatar = "file://" + avatar + ".missing";
        scene.paManager.SendMessage("OnApplicationPause", false);
        scene.RunUntil(() => false, 0.5f, 20);
        Assert.Equal("file://" + avatar, PlayerPrefs.GetString("RS_USER_IMG"));
        Assert.Equal(Convert.ToBase64String(RaceScene.Png), PlayerPrefs.GetString("RS_CACHE_IMG"));

        RaceScene.Told();
        Application.internetReachability = NetworkReachability.NotReachable;
        scene.paManager.SendMessage("OnApplicationPause", false);
        Assert.Equal("", RaceScene.Told());
        Assert.False(scene.paManager.GetComponent<PAManager>().HasNetwork());
    }

    [Fact]
    public void LevelTwo_InitialisesBeforePlayOnce_AndMbizEventsReachThePlatform()
    {
        var scene = new RaceScene();
        RaceScene.Told();
        // Level 1 does nothing, and level 2 loaded twice calls initBeforePlay once.
        foreach (int level in new[] { 1, 2, 2 }) scene.paManager.SendMessage("OnLevelWasLoaded", level);
        Assert.Equal("initBeforePlay()", RaceScene.Told());
        PAManager.CheckMbizEvent();
        Assert.Equal("handleMBizEvent()", RaceScene.Told());
        Assert.True(scene.paManager.GetComponent<PAManager>().HasNetwork());
    }

    [Fact]
    public void BundleInfo_ReadsTheLaunchedApp()
    {
        // A new currentActivity changes all three values, so they are not kept from the first
        // read.
        UnityPlayer.currentActivity = new UnityPlayerNativeActivity("com.example.one", "1.0", 10);
        Assert.Equal("com.example.one", BundleUtilities.BundleIdentifier);
        Assert.Equal("1.0", BundleUtilities.BundleVersion);
        Assert.Equal(10, BundleUtilities.BundleVersionCode);
        UnityPlayer.currentActivity = new UnityPlayerNativeActivity("com.example.two", "2.5.1", 251);
        Assert.Equal("com.example.two", BundleUtilities.BundleIdentifier);
        Assert.Equal("2.5.1", BundleUtilities.BundleVersion);
        Assert.Equal(251, BundleUtilities.BundleVersionCode);
    }
}
