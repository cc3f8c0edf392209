/*
 * Runs scripted scenarios against a simulated race scene and prints what each one observes. Main
 * calls seven sections in a fixed order. Each section builds one or more new RaceScene objects and
 * stores the latest in the static scene field, which Watch, Rows and Run<T> all read. Time moves
 * only through scene.Run, Watch or RunUntil, so every printed value reflects the frames run up to
 * that point. The ids and instances collections are never reset, so they carry over from scene to
 * scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android;
using DataModel;
using DataModel.DataSpace;
using UnityEngine;

/// <summary>
/// The start: builds the scenes, runs frames, drives each job as the engine, the player or the
/// platform would, and prints what came back.
/// </summary>
public static class Program
{
    /// <summary>
    /// The scene that every helper acts on. Assigning a new RaceScene here redirects all later
    /// Watch, Rows and Run&lt;T&gt; calls to it.
    /// </summary>
    static RaceScene scene;
    /// <summary>
    /// Transforms of every car Watch has reported. Traffic is the first section and its first Watch
    /// runs before any other, so the count read right after it covers only that 20 s run.
    /// </summary>
    static readonly HashSet<Transform> instances = new HashSet<Transform>();

    /// <summary>
    /// The RaceScene constructor resets the random seed, PlayerPrefs and the platform message list.
    /// The ids and instances here are not reset, so car numbers keep rising across sections.
    /// </summary>
    public static void Main()
    {
        Traffic();
        Cars();
        Friends();
        Pursuit();
        Cops();
        PA();
        Bundle();
    }

    static void Title(string text) { Console.WriteLine(); Console.WriteLine("== " + text); }

    /// <summary>
    /// Numbers each car the first time Name sees its EnemyCarMover. Seeing the same component again
    /// gives back the same number.
    /// </summary>
    static readonly Dictionary<EnemyCarMover, int> ids = new Dictionary<EnemyCarMover, int>();

    /// <summary>
    /// The number is ids.Count + 1, read before the insert. The first car seen gets #1 and the next
    /// new one #2. A null car, such as a car with no nextCar, prints as "-".
    /// </summary>
    static string Name(EnemyCarMover car)
    {
        if (car == null) return "-";
        if (!ids.ContainsKey(car)) ids[car] = ids.Count + 1;
        return car.name + "#" + ids[car];
    }

    /// <summary>Runs frames, printing each car the generator puts on the road when asked; returns how many.</summary>
    static int Watch(float seconds, bool print = true)
    {
        // The callback runs once for each car that newly appears in activeCars. It adds the car to
        // instances even when print is false, so counts stay right for silent runs.
        return scene.Watch(seconds, car =>
        {
            instances.Add(car.transform);
            // The lane is looked up by the car's row index in spawnPoints. RaceScene sets lane i
            // to speeds 20+10i to 30+10i, so a car on lane 2 prints its speed next to the range
            // 40-50.
            var lane = scene.traffic.spawnPoints[car.myRowIndex];
            if (print) Console.WriteLine("  {0,5:F2}s {1} on lane {2}, speed {3:F1} (lane {4}-{5}), {6}, behind it {7}",
                Time.timeSinceLevelLoad, Name(car), car.myRowIndex, car.speed, lane.minSpeed, lane.maxSpeed, car.turnType, Name(car.nextCar));
        });
    }

    static void Rows()
    {
        // Four rows, matching the four lanes RaceScene creates.
        for (int row = 0; row < 4; row++)
        {
            var cars = scene.traffic.getActiveCarsInRow(row);
            // All is true on an empty array, so a row with no cars prints "0 cars, all ... True".
            Console.WriteLine("  row {0}: {1} cars, all on the road in this row: {2}", row, cars.Length,
                cars.All(c => c.gameObject.activeSelf && c.myRowIndex == row));
        }
    }

    static void Traffic()
    {
        Title("Traffic: 20 s at density 3");
        scene = new RaceScene();
        int spawned = Watch(20);
        // Read here and not later, because each later Watch keeps adding transforms to instances.
        int pooled = instances.Count;
        Console.WriteLine("  {0} cars spawned from {1} pooled copies; on the road now {2}", spawned, pooled, scene.traffic.activeCars.Count);
        Rows();
        // A new scene, so the delay test starts without the first run's cars or clock.
        scene = new RaceScene();
        Watch(1, false);
        scene.traffic.setDelay(5);
        // C# evaluates arguments left to right. The 5 s Watch therefore runs first, and the 3 s
        // count covers the seconds after it.
        Console.WriteLine("  setDelay(5): spawned in the next 5 s: {0}, in the 3 s after: {1}", Watch(5, false), Watch(3, false));
        scene.traffic.Deactivate();
        Console.WriteLine("  Deactivate: spawned in 5 s: {0}", Watch(5, false));
        scene = new RaceScene();
        // The Enemies pool starts at 6 in the RaceScene constructor; here it is dropped to 0
        // before any frame runs.
        PoolManager.Pools["Enemies"].limitAmount = 0;
        Console.WriteLine("  every prefab at its pool limit (0): spawned in 5 s: {0}", Watch(5, false));
        scene = new RaceScene();
        // Run(Step) runs exactly one frame. The loop condition t < 0.02 - 0.01 passes only for t =
        // 0.
        scene.Run(RaceScene.Step);
        // Menu uses reflection to find the method whose ContextMenu attribute reads "spawn!" and
        // invokes it, the same way an editor menu click would.
        RaceScene.Menu(scene.traffic, "spawn!");
        var first = scene.traffic.activeCars[0].GetComponent<EnemyCarMover>();
        Console.WriteLine("  editor command \"spawn!\": {0} on lane {1}", Name(first), first.myRowIndex);
    }

    static void Cars()
    {
        Title("Traffic cars");
        scene = new RaceScene();
        // The constructor starts the race in PursuitMode; this section switches it to Race.
        scene.race.Status = Race.RaceStatus.Race;
        // Switching the generator off means only the cars SpawnCar places appear in this section.
        scene.traffic.Deactivate();
        PoolManager.Pools["Enemies"].limitAmount = 20;
        scene.Run(RaceScene.Step);
        // Both cars are placed in the same frame, so the printed gap is the distance between their
        // spawn positions after one frame.
        var a = scene.SpawnCar(40);
        var b = scene.SpawnCar(30);
        scene.Run(RaceScene.Step);
        Console.WriteLine("  slower car {0} (30) spawned {1:F1} units ahead of {2} (40): the car behind now drives {3}",
            Name(b), (b.transform.position - a.transform.position).magnitude, Name(a), a.speed);
        var c = scene.SpawnCar(40);
        // About fifteen frames pass between c and d, so d appears at some distance ahead of c
        // rather than beside it.
        scene.Run(0.3f);
        var d = scene.SpawnCar(30);
        scene.Run(RaceScene.Step);
        // Run(2, ...) is the last argument, so the distance and the tween flag are read before the
        // two seconds run.
        Console.WriteLine("  slower car {0} (30) {1:F1} units ahead of {2} (40): speed tween started {3}; after 2 s {2} drives {4:F1}",
            Name(d), (d.transform.position - c.transform.position).magnitude, Name(c), c.speedTweener != null, Run(2, () => c.speed));

        // Up to ten cars are tried. Each has nextCar cleared so no car ahead sets its pace, then
        // runs 3 s. The loop stops at the first car whose brake light is active.
        for (int i = 0; i < 10; i++)
        {
            var car = scene.SpawnCar(40);
            car.nextCar = null;
            scene.Run(3);
            if (car.brakeLight.gameObject.activeSelf)
            {
                Console.WriteLine("  {0} braked after 200 units: speed 40 -> {1:F1}, brake light on", Name(car), car.speed);
                break;
            }
            Console.WriteLine("  {0} drove on at {1:F1} without braking", Name(car), car.speed);
        }

        // Both cars ask for a right turn from lane 0 in the same frame. The next prints report
        // where each one ends up and whether it is refused.
        var e = scene.SpawnCar(40, TrafficGenerator.TurnType.RIGHT_TURN);
        var f = scene.SpawnCar(40, TrafficGenerator.TurnType.RIGHT_TURN);
        var start = e.transform.right;
        // The 2.7 s mark gives a snapshot mid-turn. The 1.3 s that follow bring the total to 4 s.
        scene.Run(2.7f);
        Console.WriteLine("  {0} turning right: turn light on {1}, z {2:F2}, heading {3}", Name(e), e.turnLightRight.gameObject.activeSelf, e.transform.position.z, e.transform.right);
        scene.Run(1.3f);
        // Checks both the car's own row index and its membership in the per-row lists, so a row
        // change must show up in both.
        Console.WriteLine("  {0} after the turn: turn light on {1}, z {2:F2}, heading back {3}, row {4}, in row 1's list {5}, not in row 0's {6}",
            Name(e), e.turnLightRight.gameObject.activeSelf, e.transform.position.z, e.transform.right, e.myRowIndex,
            scene.traffic.getActiveCarsInRow(1).Contains(e), !scene.traffic.getActiveCarsInRow(0).Contains(e));
        Console.WriteLine("  {0} asked to turn with {1} within 40 units in row 1: refused, z {2:F2}, row {3}", Name(f), Name(e), f.transform.position.z, f.myRowIndex);

        // Ten seconds let earlier cars run on before g is spawned.
        scene.Run(10);
        var g = scene.SpawnCar(40);
        Func<int> sounds = () => g.GetComponent<PlayMakerFSM>().events.Count(name => name == "soundEvent");
        // sounds() is evaluated before Run(4, sounds), giving a before and after count of
        // "soundEvent" entries in g's FSM.
        Console.WriteLine("  {0} back from the pool had {1} soundEvents; after another 4 s it has {2}", Name(g), sounds(), Run(4, sounds));

        var cars = new List<EnemyCarMover>();
        // Three cars in row 0, spawned 0.3 s apart, so their x positions differ.
        for (int i = 0; i < 3; i++) { cars.Add(scene.SpawnCar(40)); scene.Run(0.3f); }
        Console.WriteLine("  row 0 at x {0}", string.Join(", ", cars.Select(car => car.transform.position.x.ToString("F0"))));
        EnemyCarMover back, front;
        // The probe point is one unit past the middle car. back and front are dereferenced on the
        // next line, so both must come back non-null.
        scene.traffic.getNearestCars(0, cars[1].transform.position.x + 1, out back, out front);
        Console.WriteLine("  getNearestCars(0, {0:F0}): back at {1:F0}, front at {2:F0}", cars[1].transform.position.x + 1, back.transform.position.x, front.transform.position.x);

        var h = scene.SpawnCar(40);
        scene.Run(0.5f);
        // A new GameObject keeps layer 0 (Default), unlike the Car-layer object built below.
        var barrier = new GameObject("Barrier").AddComponent<Collider>();
        // SendMessage calls the car's OnTriggerEnter by name, as the physics engine would when a
        // collider enters.
        h.SendMessage("OnTriggerEnter", barrier);
        Console.WriteLine("  a Default-layer collider enters {0}: alive {1}, speed {2:F1}", Name(h), h.isAlive, h.speed);
        var other = new GameObject("OtherCar") { layer = LayerMask.NameToLayer("Car") }.AddComponent<Collider>();
        h.SendMessage("OnTriggerEnter", other);
        Console.WriteLine("  a Car-layer collider enters {0}: alive {1}, speed {2:F1}, counterTurnJump {3}, Despawner {4}, trigger {5}, gravity {6}",
            Name(h), h.isAlive, h.speed, h.GetComponent<counterTurnJump>() != null, h.GetComponent<Despawner>() != null, h.collider.isTrigger, h.rigidbody.useGravity);
        // Runs 3.1 s, just past the 3 s the next message refers to.
        scene.Run(3.1f);
        Console.WriteLine("  3 s later the wreck is back in the pool {0}, in no list {1}", !h.gameObject.activeSelf,
            !scene.traffic.activeCars.Contains(h.transform) && !scene.traffic.getActiveCarsInRow(0).Contains(h));

        Rows();
    }

    static void Friends()
    {
        Title("Friends in traffic");
        scene = new RaceScene();
        // The generator is switched off and one frame runs, so only the "spawn!" commands below
        // add cars.
        scene.traffic.Deactivate();
        scene.Run(RaceScene.Step);
        var tags = new List<GameObject>();
        foreach (var id in new[] { "1001", "1002" })
        {
            File.WriteAllBytes(Path.Combine(RaceScene.PictureFolder, id + ".png"), RaceScene.Png);
            scene.traffic.AddFriendToQueue(new FriendGarageInfo { CurrentCarId = CarId.Bmw_6, ColorId = ColorId.Cosmic_blue, VinylId = VinylId.Panda, FacebookId = id });
        }
        // Three spawns against two queued friends. activeCars.Last() is taken as the object each
        // command just added.
        for (int i = 0; i < 3; i++)
        {
            RaceScene.Menu(scene.traffic, "spawn!");
            tags.Add(scene.traffic.activeCars.Last().gameObject);
        }
        // Waits at most 2 s for the first two pictures, sleeping 20 ms per frame because the
        // download runs off the main thread.
        scene.RunUntil(() => tags.Take(2).All(t => t.GetComponent<FBTexture>().texture != null), 2, 20);
        foreach (var tag in tags)
        {
            // A UnityEngine.Object tests false when null, so a tag without FBTexture yields no
            // texture and prints 0 bytes.
            var texture = tag.GetComponent<FBTexture>() ? tag.GetComponent<FBTexture>().texture : null;
            Console.WriteLine("  spawn: {0}, layer {1}", tag.name, LayerMask.NameToLayer("Car") == tag.layer ? "Car" : tag.layer.ToString());
            // Skips the turn-light and brake-light children that RaceScene.Car adds, so only the
            // remaining children are printed.
            foreach (Transform car in tag.transform)
                if (car.GetComponent<TurnLight>() == null && car.name != "BrakeLight")
                    Console.WriteLine("    car {0}: layer FriendCar {1}, collider {2}, sideCollisionDetection {3}, picture {4} bytes",
                        car.name, car.gameObject.layer == LayerMask.NameToLayer("FriendCar"), car.GetComponent<Collider>() != null,
                        car.GetComponent<sideCollisionDetection>() != null, texture == null ? 0 : texture.EncodeToPNG().Length);
        }
    }


    static string Cop(CopAI_back cop) { return string.Format("x {0:F1} z {1:F1}", cop.transform.position.x, cop.transform.position.z); }

    static void Pursuit()
    {
        Title("Pursuit");
        // InPursuit builds a scene, runs 0.1 s, and then sets the pursuit level, so the cop is
        // looked up only after the race is running.
        scene = RaceScene.InPursuit(2);
        var cop = scene.cop;
        Console.WriteLine("  pursuit level 2: back cop at {0} (player at x {1:F1}), relativeSpeed {2}, timeToGoAway {3}, follow strength {4}, under {5}, copInScene {6}",
            Cop(cop), scene.player.transform.position.x, cop.relativeSpeed, cop.timeToGoAway, cop.GetComponent<CopSmoothFollow>().strength,
            cop.transform.parent.name, scene.traffic.copInScene == cop.gameObject);
        scene.race.PursuitLevel = 3;
        Console.WriteLine("  pursuit level 3 while it lives: cops on the road {0}", RaceScene.Count("Cop(Clone)"));

        scene = new RaceScene();
        scene.Run(0.1f);
        foreach (int level in new[] { 0, 1, 2 })
        {
            scene.race.PursuitLevel = level;
            // Random is seeded with 1 in the RaceScene constructor. The three levels share one
            // sequence of rolls, and the counts repeat from run to run.
            Console.WriteLine("  SpawnBackCop() at level {0}: {1} of 20 rolls spawn a cop (Backward settings: from level 1, Factor 0.3)", level, scene.BackCopRolls(20));
        }
        // The first pass keeps a race in Race status. The second pass also clears CurrentRace,
        // while scene.race still refers to the old Race object.
        foreach (var status in new[] { "a race not in pursuit", "no race" })
        {
            scene.race.Status = Race.RaceStatus.Race;
            if (status == "no race") DataOwnerSample.DataModel.RaceManager.CurrentRace = null;
            // Frees the cop slot and runs 5 s before calling the three spawners directly.
            scene.ClearCop();
            scene.Run(5);
            scene.traffic.SpawnBackCop(1, 5, 5, true);
            scene.traffic.SpawnAmbush();
            scene.traffic.SpawnRoadObstruction();
            Console.WriteLine("  {0}: cops {1}, ambushes {2}, obstructions {3}", status, RaceScene.Count("Cop(Clone)"), RaceScene.Count("Ambush(Clone)"), RaceScene.Count("Obstruction(Clone)"));
        }

        scene = new RaceScene();
        Watch(25, false);
        // Nominally 1250 frames plus 249 frames, which ends at 29.98 s, just short of second 30.
        int paused = Watch(4.98f, false);
        Console.WriteLine("  cars spawned from second 25 to 30: {0}; obstructions before second 30: {1}; two cars put on the road by \"spawn!\"", paused, RaceScene.Count("Obstruction(Clone)"));
        for (int i = 0; i < 2; i++) scene.SpawnCar(40);
        var cars = scene.traffic.activeCars.Select(t => t.GetComponent<EnemyCarMover>()).ToList();
        // Two frames take the clock from 29.98 s past 30 s. The car list is captured before these
        // frames, so it includes the two manual spawns.
        scene.Run(0.04f);
        // The obstruction count is read first; Run(1, ...) then runs one more second before the
        // speeds are read.
        Console.WriteLine("  at second 30: obstructions {0}; {1} cars told to stop, a second later at speed {2}",
            RaceScene.Count("Obstruction(Clone)"), cars.Count, Run(1, () => string.Join(", ", cars.Select(c => c.speed.ToString("F1")))));

        scene.race.PursuitLevel = 3;
        var calls = new List<string>();
        // Calls SpawnAmbush once per simulated second. A call is logged only if the ambush count
        // rose during the following second.
        for (int second = 31; second <= 45; second++)
        {
            int before = RaceScene.Count("Ambush(Clone)");
            scene.traffic.SpawnAmbush();
            // The car list is taken after the call, and the speeds are printed one second later.
            cars = scene.traffic.activeCars.Select(t => t.GetComponent<EnemyCarMover>()).ToList();
            scene.Run(1);
            if (RaceScene.Count("Ambush(Clone)") > before)
                calls.Add(string.Format("{0} s (cars told to stop, a second later at speed {1})", second, string.Join(", ", cars.Select(c => c.speed.ToString("F1")))));
        }
        Console.WriteLine("  SpawnAmbush every second from 31 to 45 s at level 3 (Ambush settings: from level 2, Factor 0.2), at most one each 5 s: ambushes at {0}", string.Join("; ", calls));
    }

    static void Cops()
    {
        Title("Cops");
        scene = RaceScene.InPursuit(2);
        var cop = scene.cop;
        // z -6.1 is lane 1, because RaceScene places lane i at z = -6.1 × i.
        scene.player.transform.position = new Vector3(0, 0, -6.1f);
        Console.WriteLine("  back cop spawned at {0}; player moves to lane z -6.1", Cop(cop));
        scene.Run(2);
        Console.WriteLine("  2 s, no turbo: cop closes to {0}", Cop(cop));
        SmoothFollow.Instance.sideVelocity = 7;
        scene.Run(1);
        Console.WriteLine("  1 s, player swerving (side speed 7): cop falls back to {0}", Cop(cop));
        SmoothFollow.Instance.sideVelocity = 0;
        scene.playerCar.turbo = true;
        scene.Run(3);
        Console.WriteLine("  3 s of turbo: cop falls back behind its spawn x and hides at {0}", Cop(cop));
        scene.Run(2);
        Console.WriteLine("  2 s more of turbo: the hidden cop stays put at {0}", Cop(cop));
        scene.playerCar.turbo = false;
        // Turbo is switched off first. Run(1, ...) then runs and reads the cop's position.
        Console.WriteLine("  1 s without turbo: the cop closes in and shows again at {0}", Run(1, () => Cop(cop)));
        scene.playerCar.turbo = true;
        scene.Run(2.5f);
        // Sets minPosition one unit ahead of the cop's current x, so the cop is already behind it
        // on the next frame.
        cop.minPosition = cop.transform.position.x + 1;
        scene.Run(RaceScene.Step);
        Console.WriteLine("  hidden during turbo behind minPosition {0:F1}: despawned {1}", cop.minPosition, !cop.gameObject.activeSelf);
        scene.playerCar.turbo = false;

        scene = RaceScene.InPursuit(2);
        cop = scene.cop;
        scene.traffic.Deactivate();
        float seconds = 0;
        // Steps one frame at a time for up to 20 s until the player crashes, so the printed time
        // is a multiple of 0.02 s.
        while (!scene.playerCar.crashed && seconds < 20) { scene.Run(RaceScene.Step); seconds += RaceScene.Step; }
        var controller = CarController.getInstance();
        Console.WriteLine("  the cop meets the player after {0:F1} s: car speed {1}, stopped against the cop {2}, turbo {3}, player FSM {4}, crashed {5}, player's parent {6}, copInScene {7}, traffic active {8}",
            seconds, controller.speed, controller.crashedInto == cop.gameObject, scene.playerCar.turbo, string.Join(",", scene.playerCar.CommonStateFsm.events),
            scene.playerCar.crashed, scene.player.transform.parent.name, scene.traffic.copInScene == null ? "cleared" : "set", scene.traffic.isActive);
        Console.WriteLine("  the wreck leaves through its Despawner: gone after 3 s {0}", Run(3.1f, () => !cop.gameObject.activeSelf));

        scene = RaceScene.InPursuit(2);
        cop = scene.cop;
        scene.Run(RaceScene.Step);
        cop._OnTriggerEnter(new GameObject("Sign"), true, Vector3.zero);
        Console.WriteLine("  _OnTriggerEnter with a Default-layer object: copInScene {0}, cop alive {1}", scene.traffic.copInScene == null ? "cleared" : "set", cop.isAlive);
        int traps = MissionManager.progress.ContainsKey(MissionCategory.CopovTrap) ? MissionManager.progress[MissionCategory.CopovTrap] : 0;
        var car = new GameObject("Truck") { layer = LayerMask.NameToLayer("Car") };
        cop._OnTriggerEnter(car, true, Vector3.zero);
        // The same object is passed twice to show how a repeated hit is handled.
        cop._OnTriggerEnter(car, true, Vector3.zero);
        Console.WriteLine("  _OnTriggerEnter twice with a Car-layer object: CopovTrap events {0}, cop alive {1}, cop FSM {2}",
            MissionManager.progress[MissionCategory.CopovTrap] - traps, cop.isAlive, string.Join(",", cop.GetComponent<PlayMakerFSM>().events));

        scene = new RaceScene();
        Watch(1, false);
        // Spawned straight from the Enemies pool at x 60, with init() called by hand afterwards.
        var forward = PoolManager.Pools["Enemies"].Spawn(scene.forwardCopPrefab.transform, new Vector3(60, 0, 0), Quaternion.identity).GetComponent<CopAI_back>();
        forward.init();
        // The 10 s count runs before the 3 s count because of left-to-right argument order.
        Console.WriteLine("  forward cop at x 60: cars spawned in the next 10 s {0}, in the 3 s after {1}", Watch(10, false), Watch(3, false));
        scene.traffic.Deactivate();
        forward.transform.position = new Vector3(-1, 0, 0);
        scene.Run(RaceScene.Step);
        Console.WriteLine("  traffic deactivated, forward cop moved past x 0: traffic active {0}", scene.traffic.isActive);
        forward.transform.position = new Vector3(-101, 0, 0);
        scene.Run(RaceScene.Step);
        Console.WriteLine("  forward cop past minPosition {0}: despawned {1}", forward.minPosition, !forward.gameObject.activeSelf);

        Title("Editor commands");
        scene = new RaceScene();
        scene.race.PursuitLevel = 2;
        scene.Run(0.1f);
        int tries = 1;
        // tries ends equal to the number of "spawn COP" calls. The first call happens with tries =
        // 1, and each retry increments it. The loop has no upper bound if no cop ever appears.
        for (RaceScene.Menu(scene.traffic, "spawn COP"); scene.traffic.copInScene == null; tries++) RaceScene.Menu(scene.traffic, "spawn COP");
        cop = scene.cop;
        Console.WriteLine("  \"spawn COP\": a back cop on roll {0}, relativeSpeed {1}", tries, cop.relativeSpeed);
        // Frees the slot before the forward command, so its cop is the one read next.
        scene.ClearCop();
        RaceScene.Menu(scene.traffic, "spawn COP fwd");
        cop = scene.cop;
        Console.WriteLine("  \"spawn COP fwd\": a forced {0} at {1}, relativeSpeed {2}", cop.copType, Cop(cop), cop.relativeSpeed);
        RaceScene.Menu(scene.traffic, "spawn Obstruction");
        Console.WriteLine("  \"spawn Obstruction\": obstructions {0}", RaceScene.Count("Obstruction(Clone)"));
    }

    /// <summary>
    /// RaceScene.Told clears the message list, so each call reports only what was sent since the
    /// previous call. An empty result prints as "nothing".
    /// </summary>
    static string Told()
    {
        var told = RaceScene.Told();
        return told == "" ? "nothing" : told;
    }

    static void PA()
    {
        Title("PA platform");
        scene = new RaceScene();
        // 49 frames (0.98 s) and then 2 more reach 1.02 s, straddling the 1 s mark.
        scene.Run(0.98f);
        Console.WriteLine("  0.98 s after Awake the platform was told: {0}", Told());
        scene.Run(0.04f);
        Console.WriteLine("  at 1 s: {0}", Told());
        var button = scene.paManager.GetComponent<PAButton>();
        button.OnPALaunch();
        Console.WriteLine("  PAButton.OnPALaunch: {0}", Told());
        button.OnPAButtonClick();
        Console.WriteLine("  PAButton.OnPAButtonClick: {0}", Told());

        // UnitySendMessage targets the object named "PAManager", just as the platform would call
        // it.
        UnityPlayer.UnitySendMessage("PAManager", "gameStart", "");
        Console.WriteLine("  platform calls gameStart: 1vs1 {0}, map {1} ({2}, {3} board), mission {4}, complexity {5}/{6}, {7}, paAdHint {8}, scene {9}",
            MEMissions.Is1vs1, MEMissions.mapInfo.mapId, MEMissions.mapInfo.category, MEMissions.mapInfo.type, MEMissions.currentMission ?? "none",
            MEMissions.currentComplexity ?? "none", MEMissions.currentComplexityLevel, MEMissions.type, CaldezoBanner.paAdHint, Application.loadedLevelName);
        UnityPlayer.UnitySendMessage("PAManager", "ChallengeCanceled", "");
        Console.WriteLine("  platform calls ChallengeCanceled: paAdHint {0}", CaldezoBanner.paAdHint);
        UnityPlayer.UnitySendMessage("PAManager", "AddCash", "250");
        Console.WriteLine("  platform calls AddCash(\"250\"): cash {0}", scene.account.Cash);
        // "abc" is expected to raise FormatException. The handler prints the exception message and
        // the cash afterwards.
        try { UnityPlayer.UnitySendMessage("PAManager", "AddCash", "abc"); }
        catch (FormatException e) { Console.WriteLine("  platform calls AddCash(\"abc\"): {0} cash {1}", e.Message, scene.account.Cash); }

        foreach (int score in new[] { 1234, -1 })
        {
            PAStatus.scoreWillShow = score;
            // A PAStatus is created with each score, 1234 and then -1, and destroyed at once.
            UnityEngine.Object.Destroy(new GameObject("Status").AddComponent<PAStatus>().gameObject);
            Console.WriteLine("  PAStatus destroyed with score {0}: platform told {1}; scoreWillShow {2}, 1vs1 {3}", score, Told(), PAStatus.scoreWillShow, MEMissions.Is1vs1);
        }

        // Only avatar.png is written. The second pass points the avatar at a file that does not
        // exist.
        File.WriteAllBytes(Path.Combine(RaceScene.PictureFolder, "avatar.png"), RaceScene.Png);
        foreach (var picture in new[] { "avatar.png", "missing.png" })
        {
            UnityPlayerNativeActivity.avatar = "file://" + Path.Combine(RaceScene.PictureFolder, picture);
            var before = PlayerPrefs.GetString("RS_USER_IMG");
            scene.paManager.SendMessage("OnApplicationPause", false);
            // Remembers RS_USER_IMG beforehand, then waits up to 2 s for it to change, sleeping 20
            // ms per frame. If the value never changes, the full 2 s runs.
            scene.RunUntil(() => PlayerPrefs.GetString("RS_USER_IMG") != before, 2, 20);
            Console.WriteLine("  resumed with avatar {0}: platform told {1}; RS_USER_IMG {2}, RS_CACHE_IMG {3}", picture, Told(),
                Path.GetFileName(PlayerPrefs.GetString("RS_USER_IMG", "unset")), PlayerPrefs.GetString("RS_CACHE_IMG", "unset"));
        }
        Application.internetReachability = NetworkReachability.NotReachable;
        scene.paManager.SendMessage("OnApplicationPause", false);
        Console.WriteLine("  resumed offline: platform told {0}; HasNetwork {1}", Told(), scene.paManager.GetComponent<PAManager>().HasNetwork());
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Console.WriteLine("  online: HasNetwork {0}", scene.paManager.GetComponent<PAManager>().HasNetwork());
        // Discards any pending messages, so the next print shows only what the level loads send.
        Told();
        foreach (int level in new[] { 2, 1, 2 }) scene.paManager.SendMessage("OnLevelWasLoaded", level);
        Console.WriteLine("  levels 2, 1, 2 loaded: platform told {0}", Told());
        PAManager.CheckMbizEvent();
        Console.WriteLine("  CheckMbizEvent: platform told {0}", Told());
    }

    static void Bundle()
    {
        Title("Bundle info");
        // Sets the package name, version name and version code that BundleUtilities is then read
        // against.
        UnityPlayer.currentActivity = new UnityPlayerNativeActivity("com.example.racer", "2.3.1", 231);
        Console.WriteLine("  app com.example.racer 2.3.1 (231) launched: BundleIdentifier {0}, BundleVersion {1}, BundleVersionCode {2}",
            BundleUtilities.BundleIdentifier, BundleUtilities.BundleVersion, BundleUtilities.BundleVersionCode);
    }

    /// <summary>
    /// Runs the frames first and then reads the value. Used as an argument, its position in the
    /// argument list decides when the frames run.
    /// </summary>
    static T Run<T>(float seconds, Func<T> read)
    {
        scene.Run(seconds);
        return read();
    }
}
