/*
 * Holds a count of finished work against an expected total, clamped so that progress never goes
 * past the total, together with a text line for the current step. Callers set the expected count,
 * advance it with IncreaseCount and read GetProgress.
 */
namespace Custom.Patcher
{
	public class ProgressTracker
	{
		public bool useEditor;
		public bool isCanceled;
		public int updateInterval;
		
		long expectedCount;
		long currentCount;

		/// <summary>
		/// Count at the last step that met updateInterval; IncreaseCount compares new counts
		/// against it.
		/// </summary>
		long cachedCurrentCount;
		

		public string progressText = string.Empty;

		public ProgressTracker() {}

		public ProgressTracker( long expectedCount )
		{
			this.expectedCount = expectedCount;
		}

		public long ExpectedCount
		{
			get
			{
				return this.expectedCount;
			}
		}

		public long CurrentCount
		{
			get
			{
				return this.currentCount;
			}
		}

		public string ProgressText
		{
			get
			{
				return this.progressText;
			}
		}

		public void SetExpectedCount( long expectedCount )
		{
			this.expectedCount = expectedCount;
		}

		public void SetCurrentCount( long currentCount )
		{
			this.currentCount = currentCount;
		}

		public void IncreaseCount( long addCount )
		{
			currentCount += addCount;
			
			if ( currentCount > expectedCount )
			{
				currentCount = expectedCount;
			}
			
			if ( useEditor )
			{
				// With useEditor, the cached count moves once the count has grown by
				// updateInterval or reached the total; an interval of 0 makes every call qualify.
				if ( currentCount >= cachedCurrentCount + updateInterval || currentCount >= expectedCount )
				{
					cachedCurrentCount = currentCount; // Cache so we know how much to wait.
				}
			}
		}
		
		public float GetProgress()
		{
			long ec = expectedCount;
			
			if ( ec <= 0 ) return 0.0f;
			
			double result = currentCount;
			
			if ( result > ec ) result = ec;
			
			// Example: 3 of 4 gives 0.75, and an expected count of 0 or less gives 0 instead of
			// dividing by zero.
			return (float) ( result / ec );
		}


		public void EndProgress()
		{
		}
	}
}
