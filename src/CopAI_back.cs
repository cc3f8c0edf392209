/*
 * Moves a pooled police car along x relative to the traffic speed and handles its crash. Start
 * caches the follow and state-machine components, then init resets per-spawn state and records the
 * spawn x; Update relies on traf and carCollider, which init fills. Each frame a BACK_COP picks a
 * desired speed, scrolls, and tests its MECollider against the player's, routing a hit into
 * _OnTriggerEnter. A FORWARD_COP only scrolls, reactivates traffic after crossing x = 0 and
 * returns to the "Enemies" pool past minPosition.
 */
using UnityEngine;
using DataSpace = DataModel.DataSpace;
using ME;
using ME.MEMath.Bounds;

public class CopAI_back : MonoBehaviour
{
	public enum CopType { BACK_COP, FORWARD_COP };

	public CopType copType;
	private float startPosition;
	public float distance = 500;
	public float minPosition = -100;
	public float relativeSpeed = 5.5f;
	public float speed = 50;
	public float size = 20;
	public bool isAlive = true;

	private float hideTimer = 0;
	private Transform target;
	private CopSmoothFollow follower;
	private bool isVisible = false;
	private TrafficGenerator traf;
	private PlayMakerFSM fsm;
	private bool crashed = false;
	public float timeToGoAway = 5.0f;
	public MECollider meCollider;
	private HitInfo lastHitInfo;

	// Use this for initialization
	void Start()
	{
		follower = GetComponent<CopSmoothFollow>();
		fsm = GetComponent<PlayMakerFSM>();
		// Both components are fetched before init, which sends "Respawn" through fsm.
		init();
	}

	private MECollider carCollider;


	public void init()
	{
		carCollider = PlayerCarManager.getInstance().getMeCollider();
		isAlive = true;
		crashed = false;
		// Removes components a crash adds (Despawner here, counterTurnJump and Despawner in
		// EnemyCarMover), so a reused car starts without them.
		Destroy(GetComponent<counterTurnJump>());
		Destroy(GetComponent<Despawner>());
		hideTimer = 0;
		isVisible = false;

		// Update judges visibility by crossing this x.
		startPosition = transform.position.x;

		GetComponent<CopSmoothFollow>().enabled = true;

		traf = TrafficGenerator.Instance;
		if (copType == CopType.FORWARD_COP)
		{
			traf.setDelay(10);
		}
		if (fsm != null)
		{
			fsm.SendEvent("Respawn");
		}
	}

	void OnEnable()
	{
	}

	void Update()
	{
		if (target == null)
		{
			// Bound on the first frame; the player's avatar also becomes the follower's target.
			target = follower.target = PlayerCarManager.getInstance().carAvatar.transform;
		}

		float desiredSpeed = traf.currentCarSpeed;
		// react on the turbo 
		if (copType == CopType.BACK_COP)
		{
			// With relativeSpeed 5.5 and a traffic speed of 50, the cop aims for 55.5 while the
			// player drives straight, or 47.25 under turbo or with side velocity of 6 or more.
			if (isAlive)
				if (!PlayerCarManager.getInstance().turbo && Mathf.Abs(SmoothFollow.Instance.sideVelocity) < 6)
				{
					desiredSpeed += relativeSpeed;
				}
				else
				{
					desiredSpeed -= relativeSpeed / 2;
				}
		}

		// Doubling desiredSpeed means, with both traffic speeds at 50 and desired 55.5,
		// scrollSpeed is -61 per second, so the cop gains on the player toward +x.
		float scrollSpeed = (traf.CurrentCarSpeed - desiredSpeed * 2) * Time.deltaTime;

		if (!isAlive)
		{
			// A dead cop drifts away with the traffic and skips all other logic.
			transform.position += -Vector3.right * traf.CurrentCarSpeed * Time.deltaTime;
			return;
		}

		HitInfo tempHitInfo = new HitInfo();

		if (copType == CopType.BACK_COP)
		{
			if (traf.ActualCarSpeed >= desiredSpeed && isAlive)
			{
				speed = traf.ActualCarSpeed;
			}
			if (isVisible)
			{
				if (transform.position.x < startPosition)
				{
					isVisible = false;
					hideTimer = 0;
				}
			}
			if (!isVisible)
			{
				if (transform.position.x > startPosition)
				{
					isVisible = true;
				}
			}
			// Under turbo a hidden cop stops scrolling, and is despawned if it is already left of
			// minPosition.
			if (isVisible || !PlayerCarManager.getInstance().turbo)
			{
				transform.position += -Vector3.right * scrollSpeed;
			}
			else if (transform.position.x < minPosition)
			{
				PoolManager.Pools["Enemies"].Despawn(transform);
			}

			// add me collision detection
			if (carCollider != null && meCollider != null)
			{
				if (meCollider.Intersects(carCollider, ref tempHitInfo))
				{
					_OnTriggerEnter(carCollider.gameObject, true, Vector3.zero);
				}
				else
				{
					// Keeps the result of the latest non-intersecting test.
					lastHitInfo = tempHitInfo;
				}
			}
		}
		else
		{
			transform.position += -Vector3.right * scrollSpeed;
			if (transform.position.x < 0)
			{
				TrafficGenerator.Instance.Activate();
			}
			if (transform.position.x < minPosition)
			{
				PoolManager.Pools["Enemies"].Despawn(transform);

			}
		}
	}

	public void _OnTriggerEnter(GameObject other, bool fromRight, Vector3 collisionPoint)
	{
		// Cleared for any collider, even one on neither car layer.
		TrafficGenerator.Instance.copInScene = null;
		if (other.gameObject.layer == LayerMask.NameToLayer("Car")
			|| other.gameObject.layer == LayerMask.NameToLayer("myCar"))
		{
			isAlive = false;
			TrafficGenerator.Instance.Activate();
			CopSmoothFollow follower = gameObject.GetComponent<CopSmoothFollow>();
			if (follower)
			{
				follower.enabled = false;
			}
			if (gameObject.GetComponent<Despawner>() == null)
			{
				gameObject.AddComponent<Despawner>();
			}
			if (copType == CopType.BACK_COP)
			{
				if (other.gameObject.layer == LayerMask.NameToLayer("myCar"))
				{
					Vector3 crashPos = collisionPoint;
					// Moves the crash point back along x by the collider's z half-extent.
					crashPos.x = collisionPoint.x - meCollider.GetBounds().extents.z;
					// The player's crash state is applied only when the shake callback runs, which
					// also parents the player to this cop; the return skips the "Crash" event and
					// speed change.
					shaker.ShowCrash(crashPos, fromRight, false, 2, () =>
					{
						CarController.getInstance().Crash(gameObject);
						PlayerCarManager pcm = PlayerCarManager.getInstance();
						pcm.disableNitro();
						pcm.CommonStateFsm.SendEvent("CrashEvent");
						pcm.crashed = true;
						other.transform.parent = transform;
					});
					return;
				}
				else
				{					
					// crashed limits the mission count to one per spawn; init resets it.
					if (!crashed)
					{
						crashed = true;
						MissionManager.RegisterEvent(DataSpace.MissionCategory.CopovTrap, 1);
					}
				}

			}
			if (fsm != null)
			{
				fsm.SendEvent("Crash");
			}

			// A crashed BACK_COP gets the negative traffic speed.
			if (copType == CopType.BACK_COP)
				speed = -traf.CurrentCarSpeed;
		}
	}
}
