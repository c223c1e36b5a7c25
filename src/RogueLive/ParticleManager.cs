/*
 * Pools particle systems per effect type and replays them round-robin at requested positions.
 * Start sizes each pool, LoadParticles fills it from prefabs, and Play relies on that loading
 * having finished.
 */
using UnityEngine;
using System.Collections;

namespace RogueLive
{
	public class ParticleManager : MonoBehaviour
	{
		public enum Type
		{
			None = 0,
			Fire,
			Ice,
			Poison,
			Succeed,
			Miss,
			Bad,
			Use,
			Touch,
			Hit,
		}
		ParticleSystem[][] particles = null;
		int[] indexes = null;
		void Start()
		{
			// 種
			int[] spawnNums = new int[]{ 0, 8, 8, 8, 8, 8, 8, 1, 1, 8 };
			// エフェクトを生成
			particles = new ParticleSystem[System.Enum.GetValues(typeof(Type)).Length][];
			// Starts at 1, so None's slot, particles[0], stays null.
			for (int i = 1, imax = particles.Length; i < imax; ++i)
			{
				particles[i] = new ParticleSystem[spawnNums[i]];
			}
			indexes = new int[System.Enum.GetValues(typeof(Type)).Length];
		}
		public IEnumerator LoadParticles()
		{
			string[] files = new string[]
			{
				null,
				"FireParticle",
				"IceParticle",
				"PoisonParticle",
				"SucceedParticle",
				"MissParticle",
				"BadParticle",
				"UseParticle",
				"TouchParticle",
				"HitParticle",
			};
			for (int i = 1, imax = particles.Length; i < imax; ++i)
			{
				var req = AssetCache.LoadAssetAsyncNoCache("prefabs", files[i], typeof(GameObject));
				yield return AssetCache.WaitRequest(req);
				var prefab = req.GetAsset<GameObject>();
				for (int ii = 0, iimax = particles[i].Length; ii < iimax; ++ii)
				{
					var go = GameObject.Instantiate(prefab);
					go.transform.SetParent(transform);
					go.SetActive(false);
					particles[i][ii] = go.GetComponent<ParticleSystem>();
				}
			}
		}
		public void Play(Vector3 pos, Type type)
		{
			if (type == Type.None) return;
			int n = (int)type;
			int index = indexes[n];
			var p = particles[n][index];
			// Example: Fire, with eight systems at index 7, wraps to 0, so the ninth call reuses
			// the first system whether or not it is still playing.
			indexes[n] = (index + 1) % particles[n].Length;
			p.transform.position = pos;
			p.gameObject.SetActive(true);
			switch (type)
			{
				case Type.Miss:
				case Type.Bad:
				case Type.Hit:
					// Miss, Bad and Hit are turned to face along the camera's forward direction.
					p.gameObject.transform.forward = CommonObjects.cameraController.mainCamera.transform.forward;
					break;
			}
			p.Play();
		}
	}
}
