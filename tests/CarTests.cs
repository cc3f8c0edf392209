/*
 * Runs a RaceScene frame by frame to check single enemy cars: scroll rate, their one sound event,
 * pool reuse, speed matching behind a slower car, braking, lane changes and crashes. Each test
 * starts from Road, where traffic spawning is deactivated so only the cars the test spawns take
 * part.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using TurnType = TrafficGenerator.TurnType;

public class CarTests
{
    /// <summary>
    /// The Enemies pool is capped at one car, which is why SpawnCar can hand back the same instance
    /// once the last car is despawned.
    /// </summary>
    static RaceScene Road()
    {
        var scene = new RaceScene();
        scene.race.Status = DataModel.Race.RaceStatus.Race;
        scene.traffic.Deactivate();
        PoolManager.Pools["Enemies"].limitAmount = 1;
        scene.Run(RaceScene.Step);
        return scene;
    }

    static int Sounds(EnemyCarMover car) { return car.GetComponent<PlayMakerFSM>().events.Count(e => e == "soundEvent"); }

    [Fact]
    public void Car_ScrollsItsDistance_FiresSoundEventOncePerSpawn_AndGoesBackToThePool()
    {
        var scene = Road();
        var car = scene.SpawnCar(40);
        scene.Run(1.5f);
        // At speed 40 the car closes at 200 - 2 * 40 = 120 units a second, so from x = 250 it is
        // at 250 - 1.5 * 120 = 70 after 1.5 s, checked to whole units.
        Assert.Equal(250 - 1.5f * (200 - 2 * 40), car.transform.position.x, 0);
        scene.Run(0.5f);
        // No sound at 2 s (x = 10 at that rate), one by 3 s (x = -110).
        Assert.Equal(0, Sounds(car));
        scene.Run(1);
        Assert.Equal(1, Sounds(car));
        Assert.True(scene.RunUntil(() => !car.gameObject.activeSelf, 2));
        Assert.Equal(1, Sounds(car));
        // The cap of one returns the same car, and its second run fires the sound again, so the
        // count is per spawn.
        Assert.Same(car, scene.SpawnCar(40));
        scene.Run(3);
        Assert.Equal(2, Sounds(car));
    }

    [Fact]
    public void SlowerCarAhead_GivesItsSpeedToTheCarBehind_AtOnceWhenClose_ByTweenWhenNear()
    {
        var scene = Road();
        PoolManager.Pools["Enemies"].limitAmount = 6;
        var behind = scene.SpawnCar(40);
        var ahead = scene.SpawnCar(30);
        scene.Run(RaceScene.Step);
        // Spawned straight after the faster car, the slower one makes it take speed 30 at once,
        // with no tween.
        Assert.Equal(30, behind.speed);
        Assert.Null(behind.speedTweener);

        // A 0.3 s head start, about 36 units at 120 a second, gives a tween instead: still above
        // 30 on the next step, at 30 two seconds later.
        behind = scene.SpawnCar(40);
        scene.Run(0.3f);
        ahead = scene.SpawnCar(30);
        scene.Run(RaceScene.Step);
        Assert.NotNull(behind.speedTweener);
        Assert.True(behind.speed > 30);
        scene.Run(2);
        Assert.Equal(30, behind.speed, 3);

        // A 0.6 s head start, about 72 units, is too far: the car keeps 40.
        var far = scene.SpawnCar(40);
        scene.Run(0.6f);
        scene.SpawnCar(30);
        scene.Run(RaceScene.Step);
        Assert.Equal(40, far.speed);
    }

    [Fact]
    public void BrakingCar_HalvesItsSpeedOnceAfter200Units_WithItsBrakeLightOn()
    {
        var scene = Road();
        // Braking is not on every car, so up to 30 cars are tried, each with no car ahead to lower
        // its speed, until one ends up below 40.
        EnemyCarMover car = null;
        for (int i = 0; i < 30; i++)
        {
            car = scene.SpawnCar(40);
            car.nextCar = null;
            // 1.6 * 120 = 192 units, under 200, so the brake light is still off; by 2.8 s the car
            // has covered 336.
            scene.Run(1.6f);
            Assert.False(car.brakeLight.gameObject.activeSelf);
            scene.Run(1.2f);
            if (car.speed < 40) break;
            scene.RunUntil(() => !car.gameObject.activeSelf, 5);
        }
        // Half of 40, and still 20 a second later, so the halving happens once.
        Assert.Equal(20, car.speed, 3);
        Assert.True(car.brakeLight.gameObject.activeSelf);
        scene.Run(1);
        Assert.Equal(20, car.speed, 3);
    }

    [Fact]
    public void TurningCar_ChangesLaneOnceAfter200Units_AndIsRefusedBesideACar()
    {
        var scene = Road();
        PoolManager.Pools["Enemies"].limitAmount = 4;
        var car = scene.SpawnCar(40, TurnType.RIGHT_TURN);
        var beside = scene.SpawnCar(40, TurnType.RIGHT_TURN);
        float z = car.transform.position.z, besideZ = beside.transform.position.z;
        var heading = car.transform.right;
        // 192 units after 1.6 s: no signal yet; 324 after 2.7 s: signal on and the heading turned.
        scene.Run(1.6f);
        Assert.False(car.turnLightRight.gameObject.activeSelf);
        scene.Run(1.1f);
        Assert.True(car.turnLightRight.gameObject.activeSelf);
        Assert.NotEqual(heading.x, car.transform.right.x, 2);
        scene.Run(1.3f);
        Assert.False(car.turnLightRight.gameObject.activeSelf);
        // By 4 s the change is over: 6.1 lower on z, heading straight, and listed in row 1 and as
        // that track's last spawned car.
        Assert.Equal(z - 6.1f, car.transform.position.z, 3);
        Assert.Equal(heading.x, car.transform.right.x, 3);
        Assert.Equal(1, car.myRowIndex);
        Assert.Contains(car, scene.traffic.getActiveCarsInRow(1));
        Assert.Same(car, scene.traffic.lastSpawnedCarsByTrack[1]);

        // The second car keeps its z and row 0 and never signals.
        Assert.Equal(besideZ, beside.transform.position.z);
        Assert.Equal(0, beside.myRowIndex);
        Assert.False(beside.turnLightRight.gameObject.activeSelf);
        Assert.Contains(beside, scene.traffic.getActiveCarsInRow(0));
    }

    [Fact]
    public void CarLayerColliderEnteringTheTrigger_CrashesTheCar_OtherLayersDoNothing_TheWreckComesBackAsAWholeCar()
    {
        var scene = Road();
        var car = scene.SpawnCar(40);
        scene.Run(0.5f);
        // A collider on layer 0 does nothing; one on the Car layer wrecks the car: dead, speed cut
        // to 28 (0.7 of 40), jump and despawn components added, collider solid, gravity on.
        car.SendMessage("OnTriggerEnter", new GameObject("Sign").AddComponent<Collider>());
        Assert.True(car.isAlive);
        Assert.Equal(40, car.speed);

        car.SendMessage("OnTriggerEnter", new GameObject("Van") { layer = LayerMask.NameToLayer("Car") }.AddComponent<Collider>());
        Assert.False(car.isAlive);
        Assert.Equal(28, car.speed, 3);
        Assert.NotNull(car.GetComponent<counterTurnJump>());
        Assert.NotNull(car.GetComponent<Despawner>());
        Assert.False(car.collider.isTrigger);
        Assert.True(car.rigidbody.useGravity);

        // 3.1 s after SendCrash the wreck is inactive and gone from row 0 and activeCars.
        car.SendCrash();
        Assert.True(car.GetComponent<MobNearMiss>().crashed);
        scene.Run(3.1f);
        Assert.False(car.gameObject.activeSelf);
        Assert.DoesNotContain(car, scene.traffic.getActiveCarsInRow(0));
        Assert.DoesNotContain(car.transform, scene.traffic.activeCars);

        // The same instance comes back alive; with two allowed and it on the road, the next spawn
        // is a new one.
        Assert.Same(car, scene.SpawnCar(40));
        scene.Run(1);
        Assert.True(car.gameObject.activeSelf);
        Assert.True(car.isAlive);
        PoolManager.Pools["Enemies"].limitAmount = 2;
        Assert.NotSame(car, scene.SpawnCar(40));
    }
}
