/*
 * Calls an action after a delay, once or repeatedly up to an occurrence count, by registering
 * itself as a bare enumerator in Coroutines and doing its timing in MoveNext against
 * Coroutines.ElapsedTime. Each scheduler step does one of four things: waits, arms the timer,
 * fires the action, or ends.
 */
using System;
using System.Collections;


namespace Custom.Coroutines
{
	public sealed class RoutineAction:IEnumerator
	{ 
		System.Action m_Action;
		double m_Delay;
		double m_StartTime; 
		int m_Occurrences;
		int m_OcurrenceCounter;
		
		bool m_IsResetted;
		bool m_Loop;
		bool m_StopRequested;
		 
		bool m_CallActionAtStart;
		Coroutines.UpdateType m_UpdateType;
		bool m_Running;

		public RoutineAction(System.Action action, double delay, bool loop = false, bool callActionAtStart = false, Coroutines.UpdateType updateType = Coroutines.UpdateType.UpdateLoop)
		{
			Init(action, delay, loop, callActionAtStart, int.MaxValue, updateType);
		}

		public RoutineAction(System.Action action, double delay, int occurrences, bool loop = false, bool callActionAtStart = false, Coroutines.UpdateType updateType = Coroutines.UpdateType.UpdateLoop)
		{
			Init(action, delay, loop, callActionAtStart, occurrences, updateType);
		}

		public double Delay{
			get
			{
				return m_Delay;
			}
			set
			{
				m_Delay = value;
			}
		}
	
		void Init(Action action, double delay, bool loop, bool callActionAtStart, int occurrences, Coroutines.UpdateType updateType)
		{
			m_Action = action;
			m_Delay = delay;
			m_Loop = loop;
			m_CallActionAtStart = callActionAtStart;
			m_Occurrences = occurrences;
			m_UpdateType = updateType; 
		}

		public void Start()
		{
			m_StopRequested = false;
			m_IsResetted = false;

			if(!m_Running)
			{
				m_Running = true;
				Coroutines.Start(this, m_UpdateType);
			}
		}

		public void Stop()
		{
			// m_Running stays set until MoveNext sees the request and the scheduler drops this
			// instance, so a Start before that step does not list it twice.
			m_StopRequested = true;
		}

		public void Reset()
		{
			m_IsResetted = false;	
			m_Running = false;
		}

		public void ResetOcurrenceCounter()
		{ 
			m_OcurrenceCounter = 0;
		}

		/// <summary>
		/// With a delay of 2, loop on and a first step at elapsed 10, that step arms the timer for
		/// 12 and steps before 12 return true. The step at 12 fires the action, and the next step
		/// re-arms for its own time plus 2. Returning false makes the scheduler drop the instance.
		/// </summary>
		public bool MoveNext()
		{
			if(m_StopRequested || m_OcurrenceCounter >= m_Occurrences) return m_Running = false;
 
			if(!m_IsResetted)
			{
				return m_Running = ResetStartTime();
			}
			
			if (Coroutines.ElapsedTime < m_StartTime)
			{
				return m_Running = true;
			}

			m_OcurrenceCounter++;
			
			// Wrapping at int.MaxValue keeps the default occurrence limit from ever being reached.
			if(m_OcurrenceCounter == int.MaxValue)
			{
				m_OcurrenceCounter = 0;
			}
			
			m_Running = false;

			// A delegate with a null Target, as for a static method, never fires, and the action
			// ends here.
			if(m_Action != null && m_Action.Target != null)
			{
				// In call-at-start mode, the action already ran when the timer was armed.
				if(!m_CallActionAtStart)
				{
					m_Action();
				} 

				if (m_Loop)
				{
					//REINICIO
					m_IsResetted = false;
					m_Running = true;
				}
			}
							
			return m_Running;
		}

		bool ResetStartTime()
		{
			if(m_CallActionAtStart && m_Action != null && m_Action.Target != null)
			{
				m_Action();
			}
			
			// Delay is read here, so a change made through the Delay property applies from the
			// next arming.
			m_StartTime = Coroutines.ElapsedTime + m_Delay;
			return m_IsResetted = true;
		}

		public object Current
		{
			get { return null; }
		}
	}
}
