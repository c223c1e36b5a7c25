/*
 * Creates param[1] copies of the map object with id param[0] around a character, loading its
 * prefab asynchronously. Triggers map to a receiving CharacterObject and call Run, which rolls
 * param[2], clears the receiver's actionFlow, parks it on a wait job and starts the StartSpawn
 * coroutine through GameManager. The coroutine waits for the asset, places each copy at the
 * receiver and moves it around, then pops the wait job so the receiver can act again. A nonzero
 * param[3] marks the spawned objects Hide and Battle.
 */
namespace RogueLive.Effects
{
	using System.Collections;
	using UnityEngine;
	using Carving;

	public class Spawn : Base
	{
		static private JobFlow.Job js;
		
		public Spawn(EffectInfo info) : base(info) { }

		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, attackObj as CharacterObject);
		}

		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj as CharacterObject);
		}

		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj as CharacterObject);
		}

		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(damageObj, attackObj as CharacterObject);
		}

		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
			return Run(throwObj, thrownObj as CharacterObject);
		}

		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run(thrownObj, damageObj as CharacterObject);
		}

		public override bool UseSelf(MapObject useObj)
		{
			if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, true);
			return Run(useObj, useObj as CharacterObject);
		}

		public override bool UseOther(MapObject useObj)
		{
			if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, true);
			return Run(useObj, GetTargetCharacter(useObj, 1));
		}

		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
			return Run(rideObj, riddenObj as CharacterObject);
		}

		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
			return Run(riddenObj, rideObj as CharacterObject);
		}

		public override bool StepEndProcess(MapObject obj)
		{
			return Run(obj, obj as CharacterObject);
		}

		private bool Run(MapObject serveObj, CharacterObject receiveObj)
		{
			// A receiver that is not a CharacterObject makes the as-casts null and ends the effect
			// with false.
			if(receiveObj == null) return false;

			int id			= (int)param[0];
			int num		= (int)param[1];		// 生成数
			float attack	= param[2];		// 攻撃確率
			bool save = !(param[3] == 0f);

			// 成功判定
			if(!Lottery(attack))
			{
				return false;
			}

			// The wait job holds the receiver until StartSpawn's PopFront; clearing first makes
			// that job the front entry the coroutine later removes.
			receiveObj.actionFlow.Clear();
			receiveObj.actionFlow.PushBack(RogueLive.Utility.JobWait);
			GameManager.CallStartCoroutine(StartSpawn(receiveObj, id, num, save));

			// Returns true as soon as the coroutine starts, before any object exists.
			return true;
		}

		private IEnumerator StartSpawn(CharacterObject receiveObj, int id, int num, bool save)
		{
			// The same state object is passed to every instantiation; step records the current
			// step count.
			MapObjectState state = new MapObjectState
			{
				id = id,
				step = CommonObjects.Step,
				flag = save ? MapObjectState.Flag.Hide | MapObjectState.Flag.Battle : 0,
			};

			MapObjectTable.Param mapObjectParam = CommonObjects.mapObjectTable[id];
			var req = AssetCache.LoadAssetAsync("prefabs", mapObjectParam.resource, typeof(GameObject));
			yield return AssetCache.WaitRequest(req);

			if(param[Flag.Motion])
			{
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
			}

			for(int i = 0; i < num; i++)
			{
				// Each copy starts on the receiver's cell, facing its direction reduced to four
				// directions, and MoveRoundOrDestroy then relocates it along the receiver's
				// facing.
				MapObject next = GameManager.Map.InstantiateMapObject(state, receiveObj.pos, MapDirection.Get8dirsTo4dirs(receiveObj.dir), req.GetAsset<GameObject>());
				GameManager.Map.MoveRoundOrDestroy(next, receiveObj.dir, false, false);

				if(param[Flag.Motion])
				{
					CommonObjects.particleManager.Play(next.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
				}
			}

			// Removes the front job, which is the JobWait pushed in Run, releasing the receiver.
			receiveObj.actionFlow.PopFront();
		}
	}
}
