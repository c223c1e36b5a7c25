/*
 * Instantiates the CommonObjects prefab from Resources when common objects are not yet
 * initialized.
 */
using UnityEngine;

namespace RogueLive
{
	public class SceneInit : MonoBehaviour
	{
		void Awake()
		{
			if (!CommonObjects.init)
			{
				var pref = Resources.Load<GameObject>(@"CommonObjects");
				Instantiate(pref);
			}
		}
	}
}
