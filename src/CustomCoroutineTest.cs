/*
 * Starts 10000 Unity coroutines that each wait one second forever, and feeds the game time into
 * the Coroutines instance.
 */
using UnityEngine;
using System.Collections;

using Custom.Coroutines;

public class CustomCoroutineTest : MonoBehaviour
{
	Coroutines CC;

	/// <summary>
	/// StartC must run before UpdateC, because UpdateC uses CC.
	/// </summary>
	void StartC()
	{

		CC = Coroutines.Instance;

		for (int i = 0; i < 10000; i++) {
			StartCoroutine (YieldOut ());
		}
	}

	IEnumerator YieldOut()
	{
		while (true)
		{
			yield return new WaitForSeconds(1);
		}
	}
	
	void UpdateC ()
	{
		CC.SetElapsedTime ( Time.time );

		CC.UpdateLoop();

	}
}
