/*
 * Checks the traffic generator's own spawning: lane speeds and links to the car ahead, pool reuse,
 * pauses, density, row lists after turns, crashes and despawns, the nearest-car lookup and queued
 * friends' cars. Parallel runs are off because scenes share static state such as GameObject.all,
 * the pools and the level clock.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataModel;
using DataModel.DataSpace;
using UnityEngine;
using Xunit;
using TurnType = TrafficGenerator.TurnType;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TrafficTests
{
    [Fact]
    public void Update_SpawnsPooledCarsOnLanes_LinkedAndWithinTheLaneSpeed_ThenReusesThem()
    {
        var scene = new RaceScene();
        // No turns, so every car stays on its spawn lane and the link check holds.
        foreach (var lane in scene.traffic.spawnPoints) lane.allowedTurn = TurnType.NO_TURN;
        var lastOnLane = new Dictionary<int, EnemyCarMover>();
        var instances = new HashSet<EnemyCarMover>();
        // For each spawned car, its speed must be in its lane's range and nextCar the previous car
        // on that lane, or null for the first.
        int spawned = scene.Watch(20, car =>
        {
            var lane = scene.traffic.spawnPoints[car.myRowIndex];
            Assert.InRange(car.speed, lane.minSpeed, lane.maxSpeed);
            Assert.Same(lastOnLane.ContainsKey(car.myRowIndex) ? lastOnLane[car.myRowIndex] : null, car.nextCar);
            lastOnLane[car.myRowIndex] = car;
            instances.Add(car);
        });
        // 10 to 20 cars in 20 s over at least three lanes, with fewer instances than spawns.
        Assert.InRange(spawned, 10, 20);
        Assert.True(lastOnLane.Count >= 3);
        Assert.True(instances.Count < spawned, "despawned cars come back from the pool");
        Assert.Contains(instances, car => !car.gameObject.activeSelf);
    }

    [Fact]
    public void Spawning_StopsForDelay_Deactivate_AndFullPools()
    {
        var scene = new RaceScene();
        scene.Watch(1);
        // A 5 s delay gives none in 4.9 s and some in the next 3; Deactivate, or a pool limit of
        // 0, gives none in 5 s.
        scene.traffic.setDelay(5);
        Assert.Equal(0, scene.Watch(4.9f));
        Assert.True(scene.Watch(3) > 0);
        scene.traffic.Deactivate();
        Assert.Equal(0, scene.Watch(5));
        scene = new RaceScene();
        PoolManager.Pools["Enemies"].limitAmount = 0;
        Assert.Equal(0, scene.Watch(5));
    }

    [Fact]
    public void HigherDensity_SpawnsMoreOften()
    {
        var scene = new RaceScene();
        scene.traffic.trafficDensity = 1;
        int sparse = scene.Watch(20);
        scene = new RaceScene();
        scene.traffic.trafficDensity = 6;
        // The limit is raised so the pool cap does not hold back the dense run.
        PoolManager.Pools["Enemies"].limitAmount = 50;
        Assert.True(scene.Watch(20) > 2 * sparse);
    }

    [Fact]
    public void Rows_HoldOnlyCarsOnTheRoadInThatRow_AfterTurnsCrashesAndDespawns()
    {
        var scene = new RaceScene();
        var crash = new GameObject("Other") { layer = LayerMask.NameToLayer("Car") }.AddComponent<Collider>();
        int turned = 0;
        scene.Watch(30, car =>
        {
            // Row 1 cars crash as they spawn; a row 0 car with no car ahead turns right.
            if (car.myRowIndex == 1) car.SendMessage("OnTriggerEnter", crash);
            else if (car.myRowIndex == 0 && car.nextCar == null) car.turnType = TurnType.RIGHT_TURN;
            if (car.turnType != TurnType.NO_TURN) turned++;
        });
        Assert.True(turned > 0);
        for (int row = 0; row < 4; row++)
            Assert.All(scene.traffic.getActiveCarsInRow(row), car =>
            {
                Assert.True(car.gameObject.activeSelf);
                Assert.Equal(row, car.myRowIndex);
            });
        Assert.All(scene.traffic.activeCars, car => Assert.True(car.gameObject.activeSelf));
    }

    [Fact]
    public void getNearestCars_GivesTheNearestCarBelowAndAboveX()
    {
        var scene = new RaceScene();
        scene.traffic.Deactivate();
        scene.Run(RaceScene.Step);
        var cars = new List<EnemyCarMover>();
        for (int i = 0; i < 3; i++) { cars.Add(scene.SpawnCar(40)); scene.Run(0.3f); }
        EnemyCarMover back, front;
        // Three row-0 cars spawned 0.3 s apart; at x 0 nothing is below and the nearest above is
        // cars[0], which has moved furthest.
        scene.traffic.getNearestCars(0, cars[1].transform.position.x + 1, out back, out front);
        Assert.Same(cars[1], back);
        Assert.Same(cars[2], front);
        scene.traffic.getNearestCars(0, 0, out back, out front);
        Assert.Null(back);
        Assert.Same(cars[0], front);
    }

    [Fact]
    public void QueuedFriends_SpawnAsTaggedUncollidableCarsWithTheirPicture_ThenTrafficAgain()
    {
        var scene = new RaceScene();
        scene.traffic.Deactivate();
        scene.Run(RaceScene.Step);
        foreach (var id in new[] { "7001", "7002" })
        {
            File.WriteAllBytes(Path.Combine(RaceScene.PictureFolder, id + ".png"), RaceScene.Png);
            scene.traffic.AddFriendToQueue(new FriendGarageInfo { CurrentCarId = CarId.Bmw_6, FacebookId = id });
        }
        // Three spawns: the two queued friends, then ordinary traffic.
        var spawned = Enumerable.Range(0, 3).Select(i => { RaceScene.Menu(scene.traffic, "spawn!"); return scene.traffic.activeCars.Last().gameObject; }).ToList();
        Assert.True(scene.RunUntil(() => spawned.Take(2).All(t => t.GetComponent<FBTexture>().texture != null), 2, 20));
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal(new[] { "7001", "7002" }[i], spawned[i].name);
            // The body is the one child that is neither a turn light nor the BrakeLight.
            var car = spawned[i].transform.Cast<Transform>().Single(t => t.GetComponent<TurnLight>() == null && t.name != "BrakeLight");
            Assert.Equal(LayerMask.NameToLayer("FriendCar"), car.gameObject.layer);
            Assert.Null(car.GetComponent<Collider>());
            Assert.Null(car.GetComponent<sideCollisionDetection>());
            Assert.Equal(RaceScene.Png, spawned[i].GetComponent<FBTexture>().texture.EncodeToPNG());
        }
        Assert.Equal("Sedan(Clone)", spawned[2].name);
    }
}
