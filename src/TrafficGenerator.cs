/*
 * Spawns and tracks road traffic, police cars, ambushes and obstructions across a list of
 * spawn-point rows. Each frame, Update adds the raw traffic speed times frame time to a distance
 * counter. When that counter passes a randomized gap, Update spawns one car through iteratePool,
 * which picks a row and a prefab the pool can still spawn, and Generate, which places the car,
 * links it to the previous car in its row and registers it in activeCars and the row's list. In
 * pursuit races, cops and obstacles are added as well, and obstacles stop every active car.
 * despawnEvent removes a car from both lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DataModel;
using DataModel.DataSpace;
using Engine.Utility;
using UnityEngine;
using Random = UnityEngine.Random;


public class TrafficGenerator : MonoBehaviour {
	/// <summary>
	/// Assigned in Start, so it refers to the most recently started generator; SpawnBackCop reads
	/// actualCarSpeed through it.
	/// </summary>
	public static TrafficGenerator Instance;
    public bool isActive;
    public List<SpawnPoint> spawnPoints;
    public SpawnPoint copBackSpawnpoint;
	public Transform trafficHolder;
    public List<GameObject> _prefabs;
    public GameObject friendPrefab;
    public GameObject backCopPrefab;
    public GameObject frontCopPrefab;
    public List<GameObject> copAmbushPrefab;
    public List<GameObject> roadObstructions;
    private float delayTimer;
    /// <summary>
    /// Pause length in seconds; while positive, Update counts delayTimer up and spawns no traffic
    /// until the timer exceeds it.
    /// </summary>
    private float delay;
    private float lastSpawnDistance;
    private int iteration;

	[HideInInspector]
	public List<Transform> activeCars;
	[HideInInspector]
	public EnemyCarMover[] lastSpawnedCarsByTrack;
    public GameObject copInScene;

	/// <summary>
	/// Static, so shared by every generator; it is applied only by the CurrentCarSpeed getter,
	/// never to the stored field.
	/// </summary>
	public static float commonSpeedMultiplier = 2f;
    public float actualCarSpeed = 100;
	public float currentCarSpeed = 100;
	
	public float ActualCarSpeed
	{
		get { return actualCarSpeed; }
		set
		{
			actualCarSpeed = value;
			// Raising the target speed drags the current speed up with it, but lowering it leaves
			// the current speed unchanged.
			if (currentCarSpeed < actualCarSpeed)
			{
				currentCarSpeed = actualCarSpeed;
			}
		}
	}
	
	public float CurrentCarSpeed
	{
		get { return currentCarSpeed * commonSpeedMultiplier; }
		set { currentCarSpeed = value; }
	}
	void Start(){
	
        Instance=this;
        activeCars = new List<Transform>();
		// Sized from spawnPoints here, so spawnPoints must be filled before Start and keep its
		// count afterwards.
		lastSpawnedCarsByTrack = new EnemyCarMover[spawnPoints.Count];
		
		// Without a data model, no pursuit subscription is made, and obstructions and cops are
		// never spawned.
		if (DataOwnerSample.DataModel==null) return;
		var raceManager = DataOwnerSample.DataModel.RaceManager;
		var race = raceManager.CurrentRace;
        if (race != null && race.Status == Race.RaceStatus.PursuitMode)
        {
            race.PursuitLevelChangedEvent += addCopOnPursuit;   
            pursuitRace = race;
        }
        obstructionSpawnTimer = 0;
	}

	/// <summary>
	/// Kept so that OnDestroy can unsubscribe from the same race it subscribed to.
	/// </summary>
	private Race pursuitRace;
	void OnDestroy(){
		if (pursuitRace != null) pursuitRace.PursuitLevelChangedEvent -= addCopOnPursuit;
	}
	
	private float obstructionSpawnTimer;
    void Update()
    {
        obstructionSpawnTimer += Time.deltaTime;

        // Timeline: at 25 s a 5 s pause starts, so traffic stops; at 30 s the timer resets and an
        // obstruction spawns, which happens even during the pause because it runs before the delay
        // check.
        if(obstructionSpawnTimer > 25 && delay <= 0)
        {
            delay = 5;
        }

        if (obstructionSpawnTimer > 30)
        {
            obstructionSpawnTimer = 0;
            SpawnRoadObstruction();
        }
       
        if(delay > 0)
        {
            delayTimer += Time.deltaTime;
            if(delayTimer > delay)
            {
                delayTimer = 0;
                delay = 0;
            }
            else
                return;            
            
        }
        if (!isActive) return;
		// Goes through the setter, which stores the raw value, so currentCarSpeed equals
		// actualCarSpeed and is not doubled.
		if (currentCarSpeed < actualCarSpeed) {
			CurrentCarSpeed = actualCarSpeed;
		}
		// Uses the raw field, not CurrentCarSpeed, so the multiplier does not affect spawn
		// spacing.
		lastSpawnDistance += currentCarSpeed*Time.deltaTime;
        // Density 1 gives 240, clamped to 200; density 3 gives 160; density 5.75 or more gives the
        // minimum of 50.
        float gap = Mathf.Clamp(40 * (7 - trafficDensity), 50, 200);

        // Jitter of plus or minus a third, so 200 becomes somewhere in 133 to 267, re-rolled every
        // frame.
        gap = Random.Range(gap - gap / 3, gap + gap / 3);
        if (lastSpawnDistance > gap)
        {
            iteratePool();
            iteration = 0;
            lastSpawnDistance = 0;
        }
    }

    [ContextMenu("spawn COP")]
    public void spawnCOP()
    {
        SpawnBackCop(1,5,5,false);
    }

    /// <summary>
    /// Restarts the timer so that the full new delay is waited from now.
    /// </summary>
    public void setDelay(int _delay)
    {
        delay = _delay;
        delayTimer = 0;
    }

    public void Activate()
    {
        isActive = true;
    }

    public void Deactivate()
    {
        isActive = false;
    }

    private float ambushTimeStamp;
    public void SpawnAmbush()
    {
        // The stamp is taken before the other checks, so a rejected attempt still blocks new
        // ambushes for 5 seconds.
        if (Time.timeSinceLevelLoad < ambushTimeStamp + 5) return;
        ambushTimeStamp = Time.timeSinceLevelLoad;

        if (DataOwnerSample.DataModel==null) return;
        var rm = DataOwnerSample.DataModel.RaceManager;
        var race = rm.CurrentRace;
        if (race == null || race.Status != Race.RaceStatus.PursuitMode) return;
        CopSettings copSettings = rm.CurrentRace.GetCopSettings(CopMode.Ambush);
        if (copSettings.PursuitLevel > race.PursuitLevel) return;
        int roll = Random.Range(0, 100);
        // Integer roll 0 to 99; with a threshold of 10, rolls 0 through 10 pass, which is 11 in
        // 100.
        if (roll > copSettings.Factor * 10 * 10 * race.PursuitLevel) return;

        int i = UnityEngine.Random.Range(0, copAmbushPrefab.Count);

        Transform ambush = PoolManager.Pools["Propses"].Spawn(copAmbushPrefab[i].transform,
        transform.position,
         spawnPoints[0].transform.rotation); 
        if (ambush != null)
        {
            ambush.SendMessage("Init", SendMessageOptions.DontRequireReceiver);
            // Every active car is unlinked from the car ahead of it and halted, so traffic queues
            // behind the ambush.
            foreach (var car in activeCars)
            {
                var enemy = car.GetComponent<EnemyCarMover>();
				enemy.nextCar = null;
                enemy.changeSpeedTo(0);
            }
        }

    }

    [ContextMenu("spawn Obstruction")]
    public void spawnObstruction()
    {
        SpawnRoadObstruction();
    }

    /// <summary>
    /// Same spawn and halt as SpawnAmbush but with no cooldown or roll; Update calls it every 30 s.
    /// </summary>
    public void SpawnRoadObstruction()
    {
        if (DataOwnerSample.DataModel==null) return;
        var rm = DataOwnerSample.DataModel.RaceManager;
        var race = rm.CurrentRace;
        if (race == null || race.Status != Race.RaceStatus.PursuitMode) return;

        int i = UnityEngine.Random.Range(0, roadObstructions.Count);

        Transform obstruction = PoolManager.Pools["Propses"].Spawn(roadObstructions[i].transform,
        transform.position,
         spawnPoints[0].transform.rotation); 
        obstruction.SendMessage("Init", SendMessageOptions.DontRequireReceiver);
        foreach (var car in activeCars)
        {
            var enemy = car.GetComponent<EnemyCarMover>();
                enemy.nextCar = null;
            enemy.changeSpeedTo(0);
        }

    }

    public void despawnEvent(EnemyCarMover car)
	{
		// The bounds check lets cars with an unset or out-of-range row still be removed from
		// activeCars.
		if (car.myRowIndex >= 0 && car.myRowIndex < spawnPoints.Count)
		{
			spawnPoints[car.myRowIndex].activeCars.Remove(car);
		}
		activeCars.Remove(car.transform);
	}

    [ContextMenu("spawn COP fwd")]
    public void SpawnFwdCop()
    {
        SpawnForwardCop(1,50);
    }

    public void SpawnForwardCop(float sensitivity = 1, float relativeSpeed = 50)
    {
        // Forces a cop with sensitivity 1.4, relative speed 2 and 5 s before leaving.
        SpawnBackCop(1.4f,2,5,true);
    }
	

    public void addCopOnPursuit(int level)
    {
        // Level 2 gives 1.4, 2 and 5; each level adds 0.2, 0.5 and 1.
        SpawnBackCop(1 + level*0.2f,1+level*0.5f,3+level,true);
    }
    public void SpawnBackCop(float sensitivity = 1, float relativeSpeed = 5, float timeToGoAway = 5, bool force = false)
    {
        // Only one cop at a time; copInScene is assigned at the end once the spawn has fully
        // succeeded.
        if (copInScene != null) return;
        if (DataOwnerSample.DataModel==null) return;
        var rm = DataOwnerSample.DataModel.RaceManager;
        
        var race = rm.CurrentRace;
        if (race == null || race.Status != Race.RaceStatus.PursuitMode) return;

        CopSettings copSettings = rm.CurrentRace.GetCopSettings(CopMode.Backward);
        if (copSettings.PursuitLevel > race.PursuitLevel) return;
        if (!force)
        {
            int roll = UnityEngine.Random.Range(0, 100);
            if (roll > copSettings.Factor * 10 * 10 * race.PursuitLevel) return;
        }

        // Placed 30 units behind the player car along x, using the rotation of the dedicated cop
        // spawn point.
        Transform backward = PoolManager.Pools["Enemies"].Spawn(backCopPrefab.transform, PlayerCarManager.getInstance().carAvatar.transform.position + new Vector3(-30, 0, 0),  copBackSpawnpoint.transform.rotation);
        if (!backward) return;
        CopAI_back backwardAI = backward.gameObject.GetComponent<CopAI_back>();
        if (!backwardAI) return;
		// Raw traffic speed without commonSpeedMultiplier.
		backwardAI.speed = TrafficGenerator.Instance.actualCarSpeed;
		backwardAI.relativeSpeed = relativeSpeed;
        backwardAI.timeToGoAway = timeToGoAway;
        backwardAI.init();

        CopSmoothFollow backwardFollow = backward.gameObject.GetComponent<CopSmoothFollow>();
        if (!backwardFollow) return;
        backwardFollow.strength = 1.9f;
        backward.parent = trafficHolder;
        this.copInScene = backward.gameObject;
    }

    [ContextMenu("spawn!")]
    public void generate_test()
    {
        Generate(0, _prefabs[0]);
    }
	
	/// <summary>
	/// prefabIndex is taken modulo the prefab count, so retries step through prefabs in order and
	/// wrap.
	/// </summary>
	void iteratePool(int point = -1, GameObject prefab = null, int prefabIndex = -1)
	{
		if (point < 0)
		{
			point = Random.Range(0, spawnPoints.Count);
		}
		
		GameObject _prefab;
		
		if (prefabIndex == -1)
		{
			int rnd = Random.Range(0, _prefabs.Count);
			_prefab = _prefabs[rnd];
			prefabIndex = rnd;
		}
		else
		{
			_prefab = _prefabs[prefabIndex % _prefabs.Count];
		}
		
		
        // With 3 prefabs all full, indices r to r+3 are tried before iteration reaches 4 and the
        // call gives up; Update resets iteration afterwards.
        if (iteration>_prefabs.Count) return;
        // A retry keeps the same row and moves on to the next prefab.
        if (!PoolManager.Pools["Enemies"].canSpawn(_prefab.transform)) {
            iteration++;
			iteratePool(point,null,prefabIndex + 1);
        } else {
            iteration = 0;
            Generate(point, _prefab);
        }
    }

    private int friendId = 0;
    /// <summary>
    /// While friends are queued, each Generate call uses one friend car in place of a pool spawn.
    /// </summary>
    private readonly Queue<FriendGarageInfo> friends = new Queue<FriendGarageInfo>();

    public void AddFriendToQueue(FriendGarageInfo friend)
    {
        friends.Enqueue(friend);
    }

    private GameObject CreateFriend(FriendGarageInfo friend)
    {
        var car = CarInitializer.InitializeRoadCar(friend.CurrentCarId, friend.ColorId, friend.VinylId, friend.DisksId);
        var trafficCar = car.GetComponent<SmoothFollow>().carMain;

        // The friend car loses its collider and side-collision component.
        Destroy(trafficCar.collider);

        var friendCar = trafficCar.transform;
        ApplicationUtils.ChangeLayersRecursively(friendCar, "FriendCar");
        var nameTag = (GameObject)Instantiate(friendPrefab);
        // The car is reparented under the name tag before the initializer's root object is
        // destroyed, so it is not destroyed along with that root.
        friendCar.parent = nameTag.transform;
        friendCar.localPosition = Vector3.zero;
        friendCar.localRotation = Quaternion.Euler(0, 180, 0);

        Destroy(nameTag.renderer);
        Destroy(car);

        var sideCollisionDetection = trafficCar.GetComponent<sideCollisionDetection>();

        if (sideCollisionDetection != null)
        {
            Destroy(sideCollisionDetection);
        }

        nameTag.name = friend.FacebookId;
        var fbTexture = nameTag.GetComponent<FBTexture>();
        fbTexture.DownloadTexture(friend.FacebookId);

        return nameTag;
    }

    private FriendGarageInfo CreateFriendGarageInfo()
    {
        var friend = new FriendGarageInfo();

        friend.CurrentCarId = CarId.Bmw_6;
        friend.ColorId = ColorId.Cosmic_blue;
        friend.VinylId = VinylId.Panda;
        // Ids count up from "1" per generator.
        friend.FacebookId = (++friendId).ToString();
       
        return friend;
    }

    void Generate(int iPoint, GameObject prefab)
    {
        SpawnPoint point = spawnPoints[iPoint];
        var pos = point.transform.position;
        // The integer overload excludes its maximum, so the offset is only -1 or 0.
        pos.z += Random.Range(-1, 1);
        Transform t = null;
        if (friends.Count == 0)
            t = PoolManager.Pools["Enemies"].Spawn(prefab.transform, pos, point.transform.rotation);
        else
        {
            t = CreateFriend(friends.Dequeue()).transform;
            t.position = pos;
            t.rotation = point.transform.rotation;
        }
		// A failed spawn adds nothing; an object without EnemyCarMover is still tracked in
		// activeCars but gets no row, speed or link.
		if (!t) return;
		activeCars.Add(t);
		EnemyCarMover car = t.gameObject.GetComponent<EnemyCarMover>();
        if (!car) return;

		if(lastSpawnedCarsByTrack[iPoint] != null)
		{
			car.nextCar = lastSpawnedCarsByTrack[iPoint];
		}
        lastSpawnedCarsByTrack[iPoint] = car;

		car.speed = UnityEngine.Random.Range(point.minSpeed, point.maxSpeed);
		car.myRowIndex = iPoint;
		car.turnType = TurnType.NO_TURN;
		// Rolls 71 to 99 turn, which is 29%; for BOTH, rolls above 50 go left (49%) and the rest
		// go right (51%).
		if (UnityEngine.Random.Range(0, 100) > 70){
			TurnType allowedTurn = point.allowedTurn;
			if(allowedTurn== TurnType.BOTH)
			{
				car.turnType = (UnityEngine.Random.Range(0, 100) > 50) ? TurnType.LEFT_TURN : TurnType.RIGHT_TURN;
			}
			else
			{
				car.turnType = point.allowedTurn;
			}
			
		}
		// With the default distance of 500, this is -500.
		car.minPosition = -distance;
		t.parent = trafficHolder;
		point.activeCars.Add(car);
		car.init();
    }
	
	public EnemyCarMover[] getActiveCarsInRow(int row)
	{
		// Returns a copy, so callers can iterate it while the row list changes.
		return spawnPoints[row].activeCars.ToArray();
	}
	/// <summary>
	/// Both indexes must be valid rows.
	/// </summary>
	public void moveToRow(EnemyCarMover car,int _from,int _to)
	{
		spawnPoints[_from].activeCars.Remove(car);
		spawnPoints[_to].activeCars.Add(car);
	}
	public void getNearestCars(int row,float x,out EnemyCarMover back,out EnemyCarMover front)
	{
		EnemyCarMover[] cars = getActiveCarsInRow(row);
		// Nearest car strictly behind and strictly ahead on x; either is null when none exists,
		// and cars exactly at x are ignored.
		back = cars.Where(c => c.transform.position.x < x).OrderByDescending(c => c.transform.position.x).FirstOrDefault();
		front = cars.Where(c => c.transform.position.x > x).OrderBy(c => c.transform.position.x).FirstOrDefault();
	}
	
	
	public enum TurnType
    {
        LEFT_TURN,
        RIGHT_TURN,
        NO_TURN,
		BOTH
    }
	
	public float distance = 500;
	public float trafficDensity = 1;
}
