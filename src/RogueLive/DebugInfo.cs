/*
 * Hides its object at start; calls to the empty PushSubText compile only under RLDEBUG.
 */
using System.Diagnostics;
using UnityEngine;

namespace RogueLive
{
	public class DebugInfo : MonoBehaviour
	{
		private void Start()
		{
			gameObject.SetActive(false);
		}

        [Conditional("RLDEBUG")]
        public void PushSubText(string text)
		{
		}
	}
}
