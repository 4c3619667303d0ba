/*
 * Runs enumerator-based coroutines from whatever calls UpdateLoop and PhysicsLoop, keeping them in
 * six static lists: for each of the three loops, one list of bare enumerators and one of
 * NamedRoutine entries that pair an enumerator with a method name and an owner object. Start adds
 * to a list, while Stop and StopAll null out matching slots, and the next update pass drops null,
 * finished or throwing entries. Each pass steps a routine once, but while the value it last
 * yielded is itself an enumerator with steps left, that nested one is stepped instead. The clock
 * used by the slow loop and read by RoutineAction changes only through SetElapsedTime, which the
 * driver should call before UpdateLoop.
 */
using System;

using UnityEngine;
 using System.Collections;
using System.Collections.Generic;

namespace Custom.Coroutines
{
	/// <summary>
	/// Sistema propio simple y seguro (no deja cosas por ejecutar si una corutina finaliza o se detiene por excepción) 
	/// basado en enumeradores para ejecutar corutinas en el GameLoop
	/// 
	/// Un ejemplo de uso sería:
	/// 
	/// 1 - definir el método que hara uso de las corutinas
	/// 
	/// public IEnumerator TestEnumerator()
	/// {
	/// 	while(true)
	/// 	{
	/// 		Debug.Log("Hola Mundo Corutinas");
	/// 		yield return new RoutineWait(2.5);
	/// 	}		
	/// }
	/// 
	/// 2 - Creamos la corutina inicial...
	///
	/// if (corrutina == null)
	/// {
	/// 	corrutina = Coroutines.Coroutines.Start(TestEnumerator(), Coroutines.Coroutines.UpdateType.UpdateLoop);
	/// }
	/// 
	/// </summary>	
	 

	public class Coroutines
	{
		/// <summary>
		/// Selects which list a routine goes into. UpdateLoop lists run on every UpdateLoop call,
		/// UpdateLoopSlow lists at most once per 0.1 seconds of elapsed time inside UpdateLoop, and
		/// PhysicsLoop lists on every PhysicsLoop call. Start, Stop and Contains treat any value
		/// other than the first two as PhysicsLoop.
		/// </summary>
		public enum UpdateType
		{
			UpdateLoop,
			UpdateLoopSlow,
			PhysicsLoop
		}

		/// <summary>
		/// Runs before the first use of any static member, so the lists exist before any Start
		/// call; the instance constructor is what assigns them.
		/// </summary>
		static Coroutines()
		{
			m_Instance = new Coroutines();
		}

		private Coroutines()
		{			
			// The lists are static but are created here, by the single instance made in the static
			// constructor.
			m_IEUpdateLoopRoutines		= new List<IEnumerator>();
			m_IEUpdateLoopRoutinesSlow	= new List<IEnumerator>();
			m_IEPhysicsLoopRoutines		= new List<IEnumerator>();
			m_IECUpdateLoopRoutines		= new List<NamedRoutine>();
			m_IECUpdateLoopRoutinesSlow	= new List<NamedRoutine>();
			m_IECPhysicsLoopRoutines	= new List<NamedRoutine>();
			m_ElapsedTime = 0;
		}

		/// <summary>
		/// Sole instance. UpdateLoop, PhysicsLoop, SetElapsedTime and StopAllRoutines are reached
		/// through it, and it is stored as the owner of routines started by name without an owner.
		/// </summary>
		private static Coroutines m_Instance;
		private static List<IEnumerator> m_IEUpdateLoopRoutines;
		private static List<IEnumerator> m_IEUpdateLoopRoutinesSlow;
		private static List<IEnumerator> m_IEPhysicsLoopRoutines;
		private static List<NamedRoutine> m_IECUpdateLoopRoutines;
		private static List<NamedRoutine> m_IECUpdateLoopRoutinesSlow;
		private static List<NamedRoutine> m_IECPhysicsLoopRoutines;

		/// <summary>
		/// Seconds set by the driver; nothing in this class advances it.
		/// </summary>
		private static double m_ElapsedTime;
		/// <summary>
		/// Float copy of m_ElapsedTime, refreshed only by SetElapsedTime.
		/// </summary>
		private static float m_ElapsedTimeSingle;
		/// <summary>
		/// Due time of the next slow pass. It starts at 0, so the first slow pass happens once the
		/// elapsed time is above 0.
		/// </summary>
		private static double m_NextSlowUpdateTime;

		public static Coroutines Instance
		{
			get
			{
				return m_Instance;	
			}
		}

		public static double ElapsedTime
		{
			get { return m_ElapsedTime; }
		}

		public static float ElapsedTimeSingle
		{
			get { return m_ElapsedTimeSingle; }
		}


		/// <summary>
		/// Empties every list at once, named and bare, across all loops, removing entries
		/// immediately rather than nulling them as Stop does.
		/// </summary>
		public void StopAllRoutines()
		{
			m_IEUpdateLoopRoutines.Clear();
			m_IEUpdateLoopRoutinesSlow.Clear();
			m_IEPhysicsLoopRoutines.Clear();
			m_IECUpdateLoopRoutines.Clear();
			m_IECUpdateLoopRoutinesSlow.Clear(); 
			m_IECPhysicsLoopRoutines.Clear();
		}

		public void SetElapsedTime(double time)
		{
			m_ElapsedTime = time;
			m_ElapsedTimeSingle = (float)m_ElapsedTime;
		}

		public void UpdateLoop()
		{
			// Runs the per-call lists first, bare before named, then the slow lists if their due
			// time has passed.
			if (m_IEUpdateLoopRoutines.Count > 0)
			{
				UpdateIEnumerators(m_IEUpdateLoopRoutines);
			}

			if (m_IECUpdateLoopRoutines.Count > 0)
			{
				UpdateIEnumerators(m_IECUpdateLoopRoutines);
			}

			// m_NextSlowUpdateTime is the next due time. With elapsed 5.03, the slow lists run now and
			// not again until elapsed exceeds 5.13. If the clock jumps ahead, they still run only
			// once per call.
			if (m_ElapsedTime > m_NextSlowUpdateTime)
			{
				m_NextSlowUpdateTime = m_ElapsedTime + 0.1;

				if (m_IEUpdateLoopRoutinesSlow.Count > 0)
				{
					UpdateIEnumerators(m_IEUpdateLoopRoutinesSlow);
				}

				if (m_IECUpdateLoopRoutinesSlow.Count > 0)
				{
					UpdateIEnumerators(m_IECUpdateLoopRoutinesSlow);
				}
			}
		}

		public void PhysicsLoop()
		{
			if (m_IEPhysicsLoopRoutines.Count > 0)
			{
				UpdateIEnumerators(m_IEPhysicsLoopRoutines);
			}

			if (m_IECPhysicsLoopRoutines.Count > 0)
			{
				UpdateIEnumerators(m_IECPhysicsLoopRoutines);
			}
		}

		/// <summary>
		/// Steps every bare routine once. The loop rereads Count on each turn, so routines that
		/// Start adds during the pass are stepped in the same pass. After a removal, i is
		/// decremented because Remove moves the last entry into slot i, and that entry must be
		/// stepped next: with [A, B, C] and A finished at i = 0, the list becomes [C, B] and C runs
		/// at i = 0.
		/// </summary>
		static void UpdateIEnumerators(List<IEnumerator> routines)
		{
			for (int i = 0; i < routines.Count; i++)
			{
				IEnumerator routine = routines[i];
				
				if (routine != null)
				{
					try
					{ 
						// If the routine last yielded an enumerator that still has steps, only
						// that nested one advances this pass and the routine waits. Once the
						// nested one is done, the routine itself advances in the same pass.
						IEnumerator subEnum = routine.Current as IEnumerator;
						if (subEnum != null && MoveNext(subEnum)) 
						{ 
							continue;
						}
						
						// False means the routine ran past its last yield, so it leaves the list.
						if (!routine.MoveNext())
						{
							Remove(i--, routines);
						}
					}
					catch (Exception ex)
					{
						// A throwing routine is logged and dropped and is never stepped again.
						Debug.Log("EXCEPTIÓN IEnumerator: " + ex);
						Remove(i--, routines);
					}
				}
				else
				{
					// Null slots come from Stop or StopAll and are dropped here.
					Remove(i--, routines);
				}
			}
		}

		/// <summary>
		/// Removes slot i by moving the last entry into it and then removing the last, so list
		/// order is not kept. Indexes at or past Count are ignored, and when i is the last slot it
		/// is removed directly.
		/// </summary>
		static void Remove(int i, List<IEnumerator> routines)
		{
			var lastIndex = routines.Count;
			if (lastIndex > 0 && i < lastIndex)
			{
				if (lastIndex > 1 && i < lastIndex - 1)
				{
					var upper = routines[lastIndex - 1];
					routines[i] = upper;
					routines.RemoveAt(lastIndex - 1);
				}
				else
				{
					routines.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Same stepping as for bare enumerators, but over NamedRoutine entries. An entry holding a
		/// null enumerator throws on Current, and the catch logs and drops it.
		/// </summary>
		static void UpdateIEnumerators(List<NamedRoutine> routines)
		{
			for (int i = 0; i < routines.Count; i++)
			{
				NamedRoutine coroutineData = routines[i];
             
                if (coroutineData != null)
				{
					try
					{
					    IEnumerator routine = coroutineData.Routine(); 
						IEnumerator subEnum = routine.Current as IEnumerator;
						
						if (subEnum != null && MoveNext(subEnum))
						{
							continue;
						}
							
						if (!routine.MoveNext())
						{
							Remove(i--, routines);
						}
					}
					catch (Exception ex)
					{
						Debug.Log("EXCEPTIÓN CoroutineData: " + ex);
						Remove(i--, routines);
					}
				}
				else
				{
					Remove(i--, routines);
				}
			}
		}

		/// <summary>
		/// Same swap-with-last removal as the bare-enumerator overload.
		/// </summary>
		static void Remove(int i, List<NamedRoutine> routines)
		{
			var lastIndex = routines.Count;
			if (lastIndex > 0 && i < lastIndex)
			{
				if (lastIndex > 1 && i < lastIndex - 1)
				{
					var upper = routines[lastIndex - 1];
					routines[i] = upper;
					routines.RemoveAt(lastIndex - 1);
				}
				else
				{
					routines.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Steps the deepest unfinished enumerator in a chain of yielded enumerators and reports
		/// whether the chain still has work. If A yielded B and B yielded C, C advances; if C has
		/// ended, B advances; only when B has also ended does A advance.
		/// </summary>
		public static bool MoveNext(IEnumerator routine)
		{
			var enumerator = routine.Current as IEnumerator;
			if (enumerator != null && MoveNext(enumerator))
			{
				return true;
			}
			return routine.MoveNext();
		}

		#region Contains

		/// <summary>
		/// Checks if the coroutine is currently running
		/// </summary>
		public static bool Contains(IEnumerator routine, Coroutines.UpdateType updateType = Coroutines.UpdateType.UpdateLoop)
		{
			// Searches only the bare-enumerator list of the given loop, so routines started by
			// name are not found here. A stopped routine whose slot was nulled is not found
			// either.
			bool isRunning = false;
			
			if(updateType == Coroutines.UpdateType.UpdateLoop)
			{
				isRunning = m_IEUpdateLoopRoutines.Contains(routine);
			}
			else if(updateType == Coroutines.UpdateType.UpdateLoopSlow)
			{
				isRunning = m_IEUpdateLoopRoutinesSlow.Contains(routine);
			}
			else
			{
				isRunning = m_IEPhysicsLoopRoutines.Contains(routine);
			}
			
			return isRunning;
		}
		
		/// <summary>
		/// Checks if the coroutine is currently running
		/// </summary>
		public static bool Contains<T>(string methodName, T classObject, Coroutines.UpdateType updateType = Coroutines.UpdateType.UpdateLoop) where T : class
		{
			bool isRunning = false;
			
			// A null owner reports false without searching.
			if(classObject != null)
			{
				if(updateType == Coroutines.UpdateType.UpdateLoop)
				{
					isRunning = TryGetCoroutine(ref methodName, classObject, m_IECUpdateLoopRoutines);
				}
				else if(updateType == Coroutines.UpdateType.UpdateLoopSlow)
				{
					isRunning = TryGetCoroutine(ref methodName, classObject, m_IECUpdateLoopRoutinesSlow);
				}
				else
				{
					isRunning = TryGetCoroutine(ref methodName, classObject, m_IECPhysicsLoopRoutines);
				}
			}

			return isRunning;
		}
		
		/// <summary>
		/// Checks if the coroutine is currently running
		/// </summary>
		public static bool Contains(string methodName, Coroutines.UpdateType updateType = Coroutines.UpdateType.UpdateLoop)
		{
			bool isRunning = false;
			
			// Matches entries started by name without an owner, which were stored with the
			// Instance as their owner.
			if(updateType == Coroutines.UpdateType.UpdateLoop)
			{ 
				isRunning = TryGetCoroutine(ref methodName, m_Instance, m_IECUpdateLoopRoutines);
			}
			else if(updateType == Coroutines.UpdateType.UpdateLoopSlow)
			{
				isRunning = TryGetCoroutine(ref methodName, m_Instance, m_IECUpdateLoopRoutinesSlow);
			}
			else
			{
				isRunning = TryGetCoroutine(ref methodName, m_Instance, m_IECPhysicsLoopRoutines);
			}
			
			return isRunning;
		}

		/// <summary>
		/// Linear scan that skips nulled slots and returns at the first entry whose owner is the
		/// same object and whose name is equal.
		/// </summary>
		static bool TryGetCoroutine(ref string methodName, object classObject, List<NamedRoutine> routines)
		{	
			var count = routines.Count;

			for (int i = 0; i < count; i++)
			{
				var coroutine = routines[i];

				if(coroutine == null) {

					continue;

				}

				if(coroutine.IsEqual(ref methodName, classObject))
				{
				 	return true;
				}
			}

			return false;
		}

		#endregion
	
		#region Start

		public static IEnumerator Start(IEnumerator routine, Coroutines.UpdateType updateType = Coroutines.UpdateType.UpdateLoop)
		{  
			// Adds with no duplicate check, so adding the same enumerator twice steps it twice per
			// pass. The same enumerator is returned as the handle for Stop and Contains.
			if (updateType == Coroutines.UpdateType.UpdateLoop)
			{
				m_IEUpdateLoopRoutines.Add(routine);
			}
			else if (updateType == Coroutines.UpdateType.UpdateLoopSlow)
			{
				m_IEUpdateLoopRoutinesSlow.Add(routine);
			}
			else
			{
				m_IEPhysicsLoopRoutines.Add(routine);
			} 

			return routine; 
		}

		public static bool Stop(IEnumerator routine, Coroutines.UpdateType updateType = Coroutines.UpdateType.UpdateLoop)
		{
			bool wasRunning = false;
			
			// Only the bare list of the given loop is searched, so the loop type must match the
			// one used at Start.
			if (updateType == Coroutines.UpdateType.UpdateLoop)
			{
				wasRunning = RemoveRoutine(routine, m_IEUpdateLoopRoutines);
			}
			else if (updateType == Coroutines.UpdateType.UpdateLoopSlow)
			{
				wasRunning = RemoveRoutine(routine, m_IEUpdateLoopRoutinesSlow);
			}
			else
			{
				wasRunning = RemoveRoutine(routine, m_IEPhysicsLoopRoutines);
			}
			
			return wasRunning;
		}

		static bool RemoveRoutine(IEnumerator routine, List<IEnumerator> routines)
		{
			var count = routines.Count;
			for (int i = 0; i < count; i++)
			{
				if (routines[i] == routine)
				{
					// Nulls only the first matching slot instead of removing it, which leaves the
					// indexes of a pass in progress unchanged; the next pass drops the slot.
					routines[i] = null; 
					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// Starts the coroutine and keeps a reference to the method that was used to start it
		/// Example : Coroutines.Start("CustomCoroutineExample", this, CustomCoroutineExample());  
		/// </summary>
		public static void Start<T>(string methodName, T classObject, IEnumerator routine, Coroutines.UpdateType updateType = Coroutines.UpdateType.UpdateLoop) where T : class
		{
			// With a null owner nothing is started and nothing is reported.
			if(classObject == null)
			{
				return;
			}
		 
			// No duplicate check: the same name and owner can be listed more than once.
			if (updateType == Coroutines.UpdateType.UpdateLoop)
			{
				m_IECUpdateLoopRoutines.Add(new NamedRoutine(methodName, classObject, routine));
			}
			else if (updateType == Coroutines.UpdateType.UpdateLoopSlow)
			{
				m_IECUpdateLoopRoutinesSlow.Add(new NamedRoutine(methodName, classObject, routine));
			}
			else
			{
				m_IECPhysicsLoopRoutines.Add(new NamedRoutine(methodName, classObject, routine));
			}
		}

		/// <summary>
		/// Starts the coroutine and keeps a reference to the method that was used to start it
		/// Example : Coroutines.Start("CustomCoroutineExample", CustomCoroutineExample());
		/// </summary>
		public static void Start(string methodName, IEnumerator routine, Coroutines.UpdateType updateType = Coroutines.UpdateType.UpdateLoop)
		{
			// Stores Instance as the owner, which is what Stop(string) and Contains(string) search
			// for.
			if(updateType == Coroutines.UpdateType.UpdateLoop)
			{
				m_IECUpdateLoopRoutines.Add(new NamedRoutine(methodName, m_Instance, routine));
			}
			else if (updateType == Coroutines.UpdateType.UpdateLoopSlow)
			{
				m_IECUpdateLoopRoutinesSlow.Add(new NamedRoutine(methodName, m_Instance, routine));
			}
			else
			{
				m_IECPhysicsLoopRoutines.Add(new NamedRoutine(methodName, m_Instance, routine));
			}
		}

		/// <summary>
		/// Stops the coroutine started with a corresponding method name
		/// Example : Coroutines.Stop("CustomCoroutineExample", this);
		/// </summary>
		public static bool Stop<T>(string methodName, T classObject, Coroutines.UpdateType updateType = Coroutines.UpdateType.UpdateLoop) where T : class
		{
			bool wasRunning = false;
			
			if(classObject != null)
			{
				if (updateType == Coroutines.UpdateType.UpdateLoop)
				{
					wasRunning = RemoveCoroutine(ref methodName, classObject, m_IECUpdateLoopRoutines);
				}
				else if(updateType == Coroutines.UpdateType.UpdateLoopSlow)
				{
					wasRunning = RemoveCoroutine(ref methodName, classObject, m_IECUpdateLoopRoutinesSlow);
				}
				else
				{
					wasRunning = RemoveCoroutine(ref methodName, classObject, m_IECPhysicsLoopRoutines);
				}
			}
			
			return wasRunning;
		}

		/// <summary>
		/// Stops the coroutine started with a corresponding method name
		/// Example : Coroutines.Stop("CustomCoroutineExample");
		/// </summary>
		public static bool Stop(string methodName, Coroutines.UpdateType updateType = Coroutines.UpdateType.UpdateLoop)
		{
			bool wasRunning = false;
			
			if (updateType == Coroutines.UpdateType.UpdateLoop)
			{
				wasRunning = RemoveCoroutine(ref methodName, m_Instance, m_IECUpdateLoopRoutines);
			}
			else if (updateType == Coroutines.UpdateType.UpdateLoopSlow)
			{
				wasRunning = RemoveCoroutine(ref methodName, m_Instance, m_IECUpdateLoopRoutinesSlow);
			}
			else
			{
				wasRunning = RemoveCoroutine(ref methodName, m_Instance, m_IECPhysicsLoopRoutines);
			}
			
			return wasRunning;
		}

		/// <summary>
		/// Nulls only the first entry with this owner and name, so a second routine started under
		/// the same pair keeps running.
		/// </summary>
		static bool RemoveCoroutine(ref string methodName, object classObject, List<NamedRoutine> routines)
		{
			var count = routines.Count;
			for (int i = 0; i < count; i++)
			{
				var coroutine = routines[i];

				if(coroutine == null)
				{
					continue;
				}

				if(coroutine.IsEqual(ref methodName, classObject))
				{
					routines[i] = null;
					return true;
				} 
			}

			return false;
		}

		/// <summary>
		/// Stop all routines for particular Mono
		/// Example : Coroutines.StopAll(this);
		/// </summary>
		public static void StopAll<T>(T classObject, Coroutines.UpdateType updateType = Coroutines.UpdateType.UpdateLoop) where T : class
		{
			if(classObject == null)
			{
				return;
			}

			if (updateType == Coroutines.UpdateType.UpdateLoop)
			{
				RemoveAllRoutinesFromMono(classObject, m_IECUpdateLoopRoutines);
			}
			else if(updateType == Coroutines.UpdateType.UpdateLoopSlow)
			{
				RemoveAllRoutinesFromMono(classObject, m_IECUpdateLoopRoutinesSlow);
			}
			else
			{
				RemoveAllRoutinesFromMono(classObject, m_IECPhysicsLoopRoutines);
			}
		}

		/// <summary>
		/// Nulls every entry of this owner in the one list, whatever its name. Bare enumerators and
		/// the lists of the other loops are untouched.
		/// </summary>
		static void RemoveAllRoutinesFromMono(object classObject, List<NamedRoutine> routines)
		{
			var count = routines.Count;
			for (int i = 0; i < count; i++)
			{
				var coroutine = routines[i];
				if (coroutine != null && coroutine.IsMono(classObject))
				{
					routines[i] = null;
				}
			}
		}

		public static IEnumerator StartDelayed(IEnumerator routine, double seconds, Coroutines.UpdateType updateType = Coroutines.UpdateType.UpdateLoop)
		{
			// Lists a wrapper that waits and then starts the routine in the same loop. The routine
			// itself is returned but is not listed until the wait ends, so Stop or Contains called
			// with it before then finds nothing.
			Start(WaitForRoutine(routine, seconds, updateType), updateType);
			return routine;
		}

		/// <summary>
		/// El delay se hace a la routina que indicamos
		/// </summary>
		static IEnumerator WaitForRoutine(IEnumerator routine, double seconds, Coroutines.UpdateType updateType)
		{
			yield return new RoutineWait(seconds);
			// This appends to the list currently being stepped. When the wrapper then ends, swap
			// removal puts the new routine in the wrapper's slot, so the routine gets its first
			// step in that same pass.
			Start(routine, updateType);
		}

		#endregion

		/// <summary>
		/// Entry for routines started by name. The name and owner identify it for Stop, Contains
		/// and StopAll, and the enumerator is what the pass steps.
		/// </summary>
		private sealed class NamedRoutine
		{
			public NamedRoutine(string methodName, object monoObject, IEnumerator routine)
			{
				m_FuncName = methodName;
				m_ClassInstance = monoObject;
				m_Enumerator = routine;
			}
			
			public IEnumerator Routine()
			{
				return m_Enumerator;
			}

			public bool IsEqual<T>(ref string methodName, T classObject) where T : class
			{
				// The owner is compared by reference and the name by string value.
				return m_ClassInstance == (object)classObject && m_FuncName.Equals(methodName);
			}
			
			public bool IsMono<T>(T classObject) where T : class
			{
				return m_ClassInstance == (object)classObject;
			}
			
			private string m_FuncName = string.Empty;
			private object m_ClassInstance;
			
			private IEnumerator m_Enumerator;
		}
	}
}
