/*
 * Runs a queue of job delegates, advancing one step per Update. Update calls the front job and
 * keeps it while it returns true; when it returns false, Update drops it and immediately tries the
 * next one. Jobs can be queued at either end, and timed waits are wrapped as jobs that count down
 * Unity's frame delta.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Carving
{
	public class JobFlow
	{
		public delegate bool Job();

		private class JobWait
		{
			private float time;

			public JobWait( float time )
			{
				this.time = time;
			}

			/// <summary>
			/// Stays active while time is non-negative. A 0.5 wait with a 0.2 delta returns true
			/// three times (leaving 0.3, 0.1, then -0.1) and false on the fourth call.
			/// </summary>
			public bool Job()
			{
				if ( time < 0 )
				{
					return false;
				}

				time -= Time.deltaTime;
				return true;
			}
		}

		private readonly List<Job> jobs;

		public JobFlow()
		{
			jobs = new List<Job>();
		}

		public JobFlow( int capacity )
		{
			jobs = new List<Job>( capacity );
		}

		/// <summary>
		/// Returns true while a job is still active this frame and false once the queue is empty,
		/// so several finished jobs can be cleared in one call.
		/// </summary>
		public bool Update()
		{
			while ( jobs.Count > 0 )
			{
				if ( jobs[ 0 ]() )
				{
					return true;
				}

				jobs.RemoveAt( 0 );
			}

			return false;
		}

		public void PushBack( Job job )
		{
			jobs.Add( job );
		}

		public void PushBackWait( float second )
		{
			jobs.Add( new JobWait( second ).Job );
		}

		public void PushFront( Job job )
		{
			jobs.Insert( 0, job );
		}

		public void PushFrontWait( float second )
		{
			jobs.Insert( 0, new JobWait( second ).Job );
		}

		public void Clear()
		{
			jobs.Clear();
		}

		public void PopBack()
		{
			jobs.RemoveAt( jobs.Count - 1 );
		}

		public void PopFront()
		{
			jobs.RemoveAt( 0 );
		}

		public bool Running()
		{
			return jobs.Count > 0;
		}

		public int Count
		{
			get { return jobs.Count; }
		}

		public Job this[ int index ]
		{
			get { return jobs[ index ]; }
		}

		public override string ToString()
		{
			string str = string.Empty;
			for ( int i = 0, max = jobs.Count; i < max; i++ )
			{
				str += jobs[ i ].Method.Name + ",";
			}

			return str;
		}
	}
}
