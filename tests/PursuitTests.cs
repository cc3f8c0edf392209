/*
 * Covers police and roadblock spawning in a race: the back cop following the player, its spawn
 * roll, ambushes, obstructions, the forward cop that pauses traffic, and the editor spawn
 * commands. RaceScene.InPursuit gives a scene already holding a back cop at the given pursuit
 * level, and Watch runs frames and returns how many traffic cars spawned.
 */
using System.Linq;
using DataModel;
using DataModel.DataSpace;
using UnityEngine;
using Xunit;

public class PursuitTests
{
    [Fact]
    public void PursuitLevelChange_SpawnsOneBackCop30UnitsBehindThePlayer()
    {
        var scene = RaceScene.InPursuit(2);
        var cop = scene.cop;
        // At level 2 the cop starts 30 units behind the player on x, with relative speed 2,
        // timeToGoAway 5 and follow strength 1.9, under the traffic holder; raising the level adds
        // no second cop.
        Assert.Equal(scene.player.transform.position.x - 30, cop.transform.position.x);
        Assert.Equal(2, cop.relativeSpeed);
        Assert.Equal(5, cop.timeToGoAway);
        Assert.Equal(1.9f, cop.GetComponent<CopSmoothFollow>().strength);
        Assert.Same(scene.traffic.trafficHolder, cop.transform.parent);
        scene.race.PursuitLevel = 3;
        Assert.Equal(1, RaceScene.Count("Cop(Clone)"));
    }

    [Fact]
    public void BackCopRoll_FollowsTheBackwardSettings_AndForceSkipsIt()
    {
        var scene = RaceScene.InPursuit(0);
        // At level 0 fifty forced calls still spawn no cop; at level 1 between 40 and 90 of 200
        // rolls must give one, a band that leaves room for chance.
        for (int i = 0; i < 50; i++) scene.traffic.SpawnBackCop(1, 5, 5, true);
        Assert.Null(scene.traffic.copInScene);
        scene.race.PursuitLevel = 1;
        Assert.InRange(scene.BackCopRolls(200), 40, 90);
    }

    [Fact]
    public void OutsidePursuit_NoCopAmbushOrObstructionSpawns()
    {
        var scene = new RaceScene();
        scene.race.Status = Race.RaceStatus.Race;
        // 31 s is past the 30 s obstruction timer and each 5.1 s wait past the 5 s ambush spacing,
        // so neither timer is what stops the spawns; a null current race must spawn nothing and
        // not throw.
        scene.Run(31);
        foreach (var race in new[] { scene.race, null })
        {
            DataOwnerSample.DataModel.RaceManager.CurrentRace = race;
            scene.race.PursuitLevel = 5;
            scene.traffic.SpawnBackCop(1, 5, 5, true);
            scene.traffic.SpawnAmbush();
            scene.traffic.SpawnRoadObstruction();
            scene.Run(5.1f);
        }
        Assert.Equal(0, RaceScene.Count("Cop(Clone)") + RaceScene.Count("Ambush(Clone)") + RaceScene.Count("Obstruction(Clone)"));
    }

    [Fact]
    public void Obstruction_Every30Seconds_AfterA5SecondPause_StopsTheCars()
    {
        var scene = new RaceScene();
        // No cars from 25 to 29.98 s: traffic stops 5 s before the obstruction, which is out by
        // 30.02 s.
        scene.Watch(25);
        Assert.Equal(0, RaceScene.Count("Obstruction(Clone)"));
        Assert.Equal(0, scene.Watch(4.98f));
        var car = scene.SpawnCar(40);
        scene.Run(0.04f);
        Assert.Equal(1, RaceScene.Count("Obstruction(Clone)"));
        // The car just spawned has no car ahead, yet is at a standstill 3.5 s later; cars then
        // spawn again.
        Assert.Null(car.nextCar);
        scene.Run(3.5f);
        Assert.Equal(0, car.speed, 3);
        Assert.True(scene.Watch(3) > 0);
    }

    [Fact]
    public void Ambush_AtMostOnceIn5Seconds_FromItsLevel_StopsTheCars()
    {
        var scene = new RaceScene();
        scene.Run(0.1f);
        // With the cop slot filled at level 1, twenty tries 5.1 s apart give no ambush.
        scene.traffic.copInScene = new GameObject("Busy");
        scene.race.PursuitLevel = 1;
        scene.Run(5.1f);
        for (int i = 0; i < 20; i++) { scene.traffic.SpawnAmbush(); scene.Run(5.1f); }
        Assert.Equal(0, RaceScene.Count("Ambush(Clone)"));

        // The slot still holds that object at level 5, so the refusals came from level 1; a second
        // ambush is refused 4.9 s after the first and allowed at 5.1 s.
        scene.race.PursuitLevel = 5;
        scene.traffic.Deactivate();
        var car = scene.SpawnCar(40);
        scene.Run(RaceScene.Step);
        scene.traffic.SpawnAmbush();
        Assert.Equal(1, RaceScene.Count("Ambush(Clone)"));
        scene.Run(4.9f);
        scene.traffic.SpawnAmbush();
        Assert.Equal(1, RaceScene.Count("Ambush(Clone)"));
        Assert.Equal(0, car.speed, 3);
        scene.Run(0.2f);
        scene.traffic.SpawnAmbush();
        Assert.Equal(2, RaceScene.Count("Ambush(Clone)"));
    }

    [Fact]
    public void BackCop_ClosesIn_FallsBackOnTurboOrSwerve_FollowsTheLane_HidesDuringTurbo()
    {
        var scene = RaceScene.InPursuit(2);
        var cop = scene.cop;
        // After 2 s the cop has closed from -30 to -22 and matched the player's z of -6.1; a side
        // velocity of -6 drops it back to -24.
        scene.player.transform.position = new Vector3(0, 0, -6.1f);
        scene.Run(2);
        Assert.Equal(-22, cop.transform.position.x, 1);
        Assert.Equal(-6.1f, cop.transform.position.z, 0.2f);
        SmoothFollow.Instance.sideVelocity = -6;
        scene.Run(1);
        Assert.Equal(-24, cop.transform.position.x, 1);
        SmoothFollow.Instance.sideVelocity = 0;
        // Under turbo the cop falls to just under -30 and holds still; a minPosition above it
        // despawns it next step.
        scene.playerCar.turbo = true;
        scene.Run(5);
        float hidden = cop.transform.position.x;
        Assert.True(hidden < -30 && hidden > -30.1f);
        scene.Run(2);
        Assert.Equal(hidden, cop.transform.position.x);
        cop.minPosition = hidden + 1;
        scene.Run(RaceScene.Step);
        Assert.False(cop.gameObject.activeSelf);
    }

    [Fact]
    public void BackCopMeetingThePlayer_CrashesThePlayerIntoTheCop()
    {
        var scene = RaceScene.InPursuit(2);
        var cop = scene.cop;
        scene.traffic.Deactivate();
        scene.Run(6);
        Assert.False(scene.playerCar.crashed);
        scene.playerCar.turbo = true;
        // With turbo on and the cop at x -3, the next step crashes the player into it and parents
        // the player to the cop.
        cop.transform.position = new Vector3(-3, 0, 0);
        scene.Run(RaceScene.Step);
        Assert.Equal(0, CarController.getInstance().speed);
        Assert.Same(cop.gameObject, CarController.getInstance().crashedInto);
        Assert.False(scene.playerCar.turbo);
        Assert.Equal(new[] { "CrashEvent" }, scene.playerCar.CommonStateFsm.events);
        Assert.True(scene.playerCar.crashed);
        Assert.Same(cop.transform, scene.player.transform.parent);
        Assert.Null(scene.traffic.copInScene);
        Assert.True(scene.traffic.isActive);
        Assert.False(cop.isAlive);
        scene.Run(3.1f);
        Assert.False(cop.gameObject.activeSelf);
    }

    [Fact]
    public void CopHittingACar_CountsOneCopovTrap_OtherObjectsOnlyFreeTheSlot()
    {
        var scene = RaceScene.InPursuit(2);
        var cop = scene.cop;
        scene.Run(RaceScene.Step);
        cop._OnTriggerEnter(new GameObject("Sign"), true, Vector3.zero);
        Assert.Null(scene.traffic.copInScene);
        Assert.True(cop.isAlive);
        // Progress is static and may already hold a count, or no key.
        int traps = MissionManager.progress.ContainsKey(MissionCategory.CopovTrap) ? MissionManager.progress[MissionCategory.CopovTrap] : 0;
        var car = new GameObject("Van") { layer = LayerMask.NameToLayer("Car") };
        // The same car hit twice counts one trap, though the FSM gets Crash both times.
        cop._OnTriggerEnter(car, true, Vector3.zero);
        cop._OnTriggerEnter(car, true, Vector3.zero);
        Assert.Equal(traps + 1, MissionManager.progress[MissionCategory.CopovTrap]);
        Assert.False(cop.isAlive);
        Assert.Equal(2, cop.GetComponent<PlayMakerFSM>().events.Count(e => e == "Crash"));
        Assert.NotNull(cop.GetComponent<Despawner>());
    }

    [Fact]
    public void ForwardCop_PausesTraffic10Seconds_ReactivatesPastZero_DespawnsPastMinPosition()
    {
        var scene = new RaceScene();
        scene.Watch(1);
        // A forward cop 60 units ahead stops spawning: none in 9.9 s, some in the next 3.
        var cop = PoolManager.Pools["Enemies"].Spawn(scene.forwardCopPrefab.transform, new Vector3(60, 0, 0), Quaternion.identity).GetComponent<CopAI_back>();
        cop.init();
        Assert.Equal(0, scene.Watch(9.9f));
        Assert.True(scene.Watch(3) > 0);
        // Deactivated traffic comes back once the cop passes x 0; the cop is despawned only below
        // minPosition.
        scene.traffic.Deactivate();
        scene.Run(1);
        Assert.False(scene.traffic.isActive);
        cop.transform.position = new Vector3(-1, 0, 0);
        scene.Run(RaceScene.Step);
        Assert.True(scene.traffic.isActive);
        Assert.True(cop.gameObject.activeSelf);
        cop.transform.position = new Vector3(cop.minPosition - 1, 0, 0);
        scene.Run(RaceScene.Step);
        Assert.False(cop.gameObject.activeSelf);
    }

    [Fact]
    public void EditorCommands_SpawnWhatTheirMethodsSay()
    {
        var scene = new RaceScene();
        scene.race.PursuitLevel = 2;
        scene.Run(0.1f);
        int rolls = 1;
        // The spawn is a roll, so the command repeats, 50 times at most, until a cop appears.
        for (RaceScene.Menu(scene.traffic, "spawn COP"); scene.traffic.copInScene == null && rolls < 50; rolls++) RaceScene.Menu(scene.traffic, "spawn COP");
        Assert.Equal(5, scene.cop.relativeSpeed);
        scene.ClearCop();
        // The fwd command gives a BACK_COP with relative speed 2.
        RaceScene.Menu(scene.traffic, "spawn COP fwd");
        Assert.Equal(CopAI_back.CopType.BACK_COP, scene.cop.copType);
        Assert.Equal(2, scene.cop.relativeSpeed);
        RaceScene.Menu(scene.traffic, "spawn Obstruction");
        Assert.Equal(1, RaceScene.Count("Obstruction(Clone)"));
        RaceScene.Menu(scene.traffic, "spawn!");
        Assert.Equal(0, scene.traffic.activeCars.Last().GetComponent<EnemyCarMover>().myRowIndex);
    }
}
