using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android;
using DataModel;
using ME;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// Unity's part: the objects the race scene and the menu scene would hold, and the frames that run them.
/// </summary>
public class RaceScene
{
    public const float Step = 0.02f;
    /// <summary>A 1x1 PNG: what a picture address serves.</summary>
    public static readonly byte[] Png = System.Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
    public static readonly string PictureFolder = Path.Combine(Path.GetTempPath(), "race-pictures");

    public GameObject player, paManager;
    public PlayerCarManager playerCar;
    public TrafficGenerator traffic;
    public Race race;
    public Account account;
    public List<GameObject> carPrefabs = new List<GameObject>();
    public GameObject friendPrefab, copPrefab, forwardCopPrefab;

    public RaceScene(int seed = 1)
    {
        Loop.Reset();
        Random.InitState(seed);
        PlayerPrefs.DeleteAll();
        UnityPlayerNativeActivity.told.Clear();
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Directory.CreateDirectory(PictureFolder);

        new GameObject("DataOwner").AddComponent<DataOwnerSample>();
        race = DataOwnerSample.DataModel.RaceManager.CurrentRace = new Race { Status = Race.RaceStatus.PursuitMode };
        account = DataOwnerSample.DataModel.Account;
        account.userName = "Ann";
        account.Cash = 1000;

        player = new GameObject("Player") { layer = LayerMask.NameToLayer("myCar") };
        playerCar = player.AddComponent<PlayerCarManager>();
        playerCar.carAvatar = player;
        playerCar.CommonStateFsm = player.AddComponent<PlayMakerFSM>();
        player.AddComponent<CarController>();
        player.AddComponent<SmoothFollow>().carMain = player;
        player.AddComponent<MECollider>();

        new GameObject("Enemies").AddComponent<SpawnPool>().limitAmount = 6;
        new GameObject("Propses").AddComponent<SpawnPool>();

        var holder = new GameObject("Traffic");
        holder.transform.position = new Vector3(250, 0, 0);
        traffic = holder.AddComponent<TrafficGenerator>();
        traffic.trafficHolder = new GameObject("TrafficHolder").transform;
        traffic.trafficDensity = 3;
        traffic.isActive = true;
        traffic.spawnPoints = new List<SpawnPoint>();
        var turns = new[] { TrafficGenerator.TurnType.RIGHT_TURN, TrafficGenerator.TurnType.BOTH, TrafficGenerator.TurnType.BOTH, TrafficGenerator.TurnType.LEFT_TURN };
        for (int i = 0; i < 4; i++)
        {
            var lane = Lane("Lane" + i, new Vector3(250, 0, -6.1f * i));
            lane.minSpeed = 20 + 10 * i;
            lane.maxSpeed = 30 + 10 * i;
            lane.allowedTurn = turns[i];
            traffic.spawnPoints.Add(lane);
        }
        traffic.copBackSpawnpoint = Lane("CopLane", new Vector3(-30, 0, 0));

        carPrefabs.Add(Car("Sedan"));
        carPrefabs.Add(Car("Truck"));
        traffic._prefabs = carPrefabs;
        friendPrefab = Car("NameTag");
        friendPrefab.AddComponent<FBTexture>().addressFormat = "file://" + PictureFolder + "/{0}.png";
        traffic.friendPrefab = friendPrefab;
        traffic.backCopPrefab = copPrefab = Cop("Cop", CopAI_back.CopType.BACK_COP);
        traffic.frontCopPrefab = forwardCopPrefab = Cop("ForwardCop", CopAI_back.CopType.FORWARD_COP);
        traffic.copAmbushPrefab = new List<GameObject> { Prefab("Ambush") };
        traffic.roadObstructions = new List<GameObject> { Prefab("Obstruction") };

        new GameObject("Maps").AddComponent<MEMapsUIList>();
        paManager = new GameObject("PAManager");
        paManager.AddComponent<PAManager>();
        paManager.AddComponent<PAButton>();
    }

    /// <summary>A scene whose race, once started, is raised to the given pursuit level.</summary>
    public static RaceScene InPursuit(int level)
    {
        var scene = new RaceScene();
        scene.Run(0.1f);
        scene.race.PursuitLevel = level;
        return scene;
    }

    /// <summary>The cop the generator keeps in the scene.</summary>
    public CopAI_back cop { get { return traffic.copInScene.GetComponent<CopAI_back>(); } }

    /// <summary>How many of the given SpawnBackCop rolls spawn a cop; the slot is cleared before each roll.</summary>
    public int BackCopRolls(int rolls)
    {
        int spawned = 0;
        for (int i = 0; i < rolls; i++)
        {
            ClearCop();
            traffic.SpawnBackCop();
            if (traffic.copInScene != null) spawned++;
        }
        return spawned;
    }

    /// <summary>Despawns the cop the generator keeps and frees its slot.</summary>
    public void ClearCop()
    {
        if (traffic.copInScene == null) return;
        PoolManager.Pools["Enemies"].Despawn(traffic.copInScene.transform);
        traffic.copInScene = null;
    }

    /// <summary>What the platform was told since the last call.</summary>
    public static string Told()
    {
        var told = string.Join("; ", UnityPlayerNativeActivity.told);
        UnityPlayerNativeActivity.told.Clear();
        return told;
    }

    /// <summary>Runs frames at the fixed step for the given seconds.</summary>
    public void Run(float seconds)
    {
        for (float t = 0; t < seconds - Step / 2; t += Step) Loop.Frame(Step);
    }

    /// <summary>Runs frames, handing each car the generator puts on the road to onSpawn; returns how many.</summary>
    public int Watch(float seconds, Action<EnemyCarMover> onSpawn = null)
    {
        int spawned = 0;
        var seen = new HashSet<Transform>(traffic.activeCars ?? new List<Transform>());
        for (float t = 0; t < seconds - Step / 2; t += Step)
        {
            Loop.Frame(Step);
            foreach (var car in traffic.activeCars.Where(c => !seen.Contains(c)).ToList())
            {
                seen.Add(car);
                spawned++;
                if (onSpawn != null) onSpawn(car.GetComponent<EnemyCarMover>());
            }
            seen.RemoveWhere(c => !traffic.activeCars.Contains(c));
        }
        return spawned;
    }

    /// <summary>Runs frames until done or the seconds are up, waiting a little each frame when asked
    /// (a download runs off the main thread).</summary>
    public bool RunUntil(Func<bool> done, float seconds, int sleepMs = 0)
    {
        for (float t = 0; t < seconds && !done(); t += Step)
        {
            Loop.Frame(Step);
            Thread.Sleep(sleepMs);
        }
        return done();
    }

    /// <summary>The editor's "spawn!" on lane 0, then the given speed and turn.</summary>
    public EnemyCarMover SpawnCar(float speed, TrafficGenerator.TurnType turn = TrafficGenerator.TurnType.NO_TURN)
    {
        Menu(traffic, "spawn!");
        var car = traffic.activeCars.Last().GetComponent<EnemyCarMover>();
        car.speed = speed;
        car.turnType = turn;
        return car;
    }

    /// <summary>How many active objects have this name.</summary>
    public static int Count(string name)
    {
        return Object.FindObjectsOfType<Transform>().Count(t => t.name == name);
    }

    /// <summary>Runs a command of Unity's context menu, as the editor does.</summary>
    public static void Menu(object target, string item)
    {
        foreach (var method in target.GetType().GetMethods())
            foreach (ContextMenu menu in method.GetCustomAttributes(typeof(ContextMenu), false))
                if (menu.menuItem == item) method.Invoke(target, null);
    }

    static SpawnPoint Lane(string name, Vector3 position)
    {
        var lane = new GameObject(name);
        lane.transform.position = position;
        lane.transform.rotation = Quaternion.Euler(0, -90, 0);
        return lane.AddComponent<SpawnPoint>();
    }

    /// <summary>A prefab is kept inactive, out of the running scene.</summary>
    static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        return prefab;
    }

    static GameObject Car(string name)
    {
        var car = Prefab(name);
        car.layer = LayerMask.NameToLayer("Car");
        car.AddComponent<Rigidbody>();
        car.AddComponent<Collider>();
        car.AddComponent<Renderer>();
        car.AddComponent<PlayMakerFSM>();
        car.AddComponent<MobNearMiss>();
        var mover = car.AddComponent<EnemyCarMover>();
        mover.brakeLight = Child(car, "BrakeLight").transform;
        mover.turnLightLeft = Child(car, "TurnLightLeft").AddComponent<TurnLight>();
        mover.turnLightRight = Child(car, "TurnLightRight").AddComponent<TurnLight>();
        return car;
    }

    static GameObject Cop(string name, CopAI_back.CopType type)
    {
        var cop = Prefab(name);
        cop.AddComponent<PlayMakerFSM>();
        cop.AddComponent<CopSmoothFollow>();
        var ai = cop.AddComponent<CopAI_back>();
        ai.copType = type;
        ai.meCollider = cop.AddComponent<MECollider>();
        return cop;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        child.SetActive(false);
        return child;
    }
}
