using System;

namespace DataModel
{
	public enum CopMode { Ambush, Backward }

	/// <summary>
	/// From which pursuit level a kind of cop comes, and how likely: Factor * 100 * level chances
	/// in 100.
	/// </summary>
	public class CopSettings
	{
		public int PursuitLevel;
		public float Factor;
	}

	public class Race
	{
		public enum RaceStatus { Race, PursuitMode }

		public RaceStatus Status;
		public event Action<int> PursuitLevelChangedEvent;
		private int pursuitLevel;

		private static readonly CopSettings ambush = new CopSettings { PursuitLevel = 2, Factor = 0.2f };
		private static readonly CopSettings backward = new CopSettings { PursuitLevel = 1, Factor = 0.3f };

		public int PursuitLevel
		{
			get { return pursuitLevel; }
			set
			{
				pursuitLevel = value;
				if (PursuitLevelChangedEvent != null)
					PursuitLevelChangedEvent(value);
			}
		}

		public CopSettings GetCopSettings(CopMode mode)
		{
			return mode == CopMode.Ambush ? ambush : backward;
		}
	}
}
