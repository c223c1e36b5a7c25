/*
 * Slides map objects a set distance when an effect trigger fires. Each handler chooses a source, a
 * receiver and a direction, then calls Run. Run requires the param[2] lottery to pass and the
 * source to have stamina above zero. param[3] 0 moves only the receiver along the given direction,
 * while 4 moves every object GetRoundObjects returns for the source, each along the horizontal
 * direction from the source to that object. Objects flagged NoMove in their table or state stay
 * put. Afterwards the source loses at least 1 stamina, even if nothing moved.
 */
namespace RogueLive.Effects
{
	using UnityEngine;

	/// <summary>吹き飛ばし。</summary>
	/// <remarks>
	/// 公開：引数１（吹き飛ばし距離）、引数２（スタミナ消費）、引数３（発生確率）、引数４（対象０単体、４周囲すべて）
	/// </remarks>
	public class Blow : Base
	{
		/// <summary>生成。</summary>
		/// <param name="info">エフェクト情報。</param>
		public Blow(EffectInfo info)
			: base(info)
		{
		}

		/// <summary>自身攻撃時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。自身。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			// The attacker slides itself along its own facing.
			return Run(attackObj, attackObj, attackObj.dir);
		}

		/// <summary>他者攻撃時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。他者。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj, attackObj.dir);
		}

		/// <summary>自身被ダメージ時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。自身。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(damageObj, damageObj, damageObj.dir);
		}

		/// <summary>他者被ダメージ時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			if (attackObj == null)
			{
				return false;
			}

			// attackObj.dir is read while building the arguments, so the null check above must
			// come first. The attacker is moved along the horizontal counter of its own facing.
			return Run(damageObj, attackObj, MapDirection.HorizontalCounter(attackObj.dir));
		}

		/// <summary>投擲処理。</summary>
		/// <param name="throwObj">投擲オブジェクト。</param>
		/// <param name="thrownObj">被投擲オブジェクト。。</param>
		/// <returns>成功。</returns>
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
			return Run(thrownObj, thrownObj, throwObj.dir);
		}

		/// <summary>被投擲衝突処理。</summary>
		/// <param name="throwObj">投擲オブジェクト。</param>
		/// <param name="thrownObj">被投擲オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			// The direction is taken from the thrower's position to the struck object's position,
			// not from either object's facing.
			return Run(thrownObj, damageObj, MapDirection.GetHorizontalDirection(throwObj.pos, damageObj.pos));
		}

		/// <summary>使用処理。</summary>
		/// <param name="useObj">使用オブジェクト。自身。</param>
		/// <returns>成功。</returns>
		public override bool UseSelf(MapObject useObj)
		{
			if (param[Flag.Motion])
			{
				useObj.SetActivateMotionFlow(useObj.effectFlow, true);
			}
			return Run(useObj, useObj, useObj.dir);
		}

		/// <summary>他者使用処理。</summary>
		/// <param name="useObj">使用オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool UseOther(MapObject useObj)
		{
			if (param[Flag.Motion])
			{
				useObj.SetActivateMotionFlow(useObj.effectFlow, true);
			}
			return Run(useObj, GetTargetObject(useObj, 1), useObj.dir);
		}

		/// <summary>自身騎乗時処理。</summary>
		/// <param name="rideObj">騎乗オブジェクト。自身。</param>
		/// <param name="riddenObj">被騎乗オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
			return Run(rideObj, riddenObj, riddenObj.dir);
		}

		/// <summary>他者騎乗時処理。</summary>
		/// <param name="rideObj">騎乗オブジェクト。</param>
		/// <param name="riddenObj">被騎乗オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
			return Run(riddenObj, rideObj, riddenObj.dir);
		}

		/// <summary>ステップ終了時処理。</summary>
		/// <param name="obj">オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool StepEndProcess(MapObject obj)
		{
			return Run(obj, obj, obj.dir);
		}

		/// <summary>実行。</summary>
		/// <param name="serveObj">発生オブジェクト。</param>
		/// <param name="receiveObj">発動オブジェクト。</param>
		/// <param name="dir">効果向き。</param>
		/// <returns>効果結果。</returns>
		private bool Run(MapObject serveObj, MapObject receiveObj, MapDirection.Type dir)
		{
			if (receiveObj == null || serveObj == null)
			{
				return false;
			}

			//公開
			int param0 = (int)param[0];
			float param1 = param[1];
			float rare = param[2];
			int param3 = (int)param[3];

			// Stamina is checked on the source, which is the object that pays the cost below.
			if (!Lottery(rare) || serveObj.Stamina <= 0)
			{
				return false;
			}

			//実行
			switch (param3)
			{
				//1対象実行
				case 0:
					{
						if (!receiveObj.param[MapObjectTable.Flag.NoMove] && !receiveObj.info.state[MapObjectState.Flag.NoMove])
						{
							//移動
							if (param0 < 0)
							{
								// A negative distance is made positive and applied along
								// MapDirection.Turn(dir, 4). So param[0] -2 slides by 2 that way,
								// while param[0] 2 slides by 2 along dir.
								receiveObj.SlideMove(MapDirection.Turn(dir, 4), -param0);
							}
							else
							{
								receiveObj.SlideMove(dir, param0);
							}

							//アクション
							receiveObj.ActivateAction(MapObjectController.Decide.Attack);
						}
					} break;

				//全対象実行
				case 4:
					{
						var objs = GetRoundObjects(serveObj);
						for (int i = 0, max = objs.Count; i < max; i++)
						{
							MapObject receiveObject = objs[i];

							if (!receiveObject.param[MapObjectTable.Flag.NoMove] && !receiveObject.info.state[MapObjectState.Flag.NoMove])
							{
								//方向
								MapDirection.Type runDir = MapDirection.GetHorizontalDirection(serveObj.pos, receiveObject.pos);
								// When no horizontal direction can be derived from the two
								// positions, the source's facing is used instead.
								if (runDir == MapDirection.Type.None)
								{
									//向きがない場合は発生オブジェクトの向き
									runDir = serveObj.dir;
								}

								//移動
								if (param0 < 0)
								{
									receiveObject.SlideMove(MapDirection.Turn(runDir, 4), -param0);
								}
								else
								{
									receiveObject.SlideMove(runDir, param0);
								}

								//アクション
								receiveObject.ActivateAction(MapObjectController.Decide.Attack);
							}
						}
						objs.Clear();
					} break;
			}

			//スタミナ減少
			serveObj.Stamina -= Mathf.Max(param1, 1);

			// Any param[3] other than 0 or 4 moves nothing, yet stamina is still spent and true is
			// returned. The deduction above is at least 1, so param[1] 0.5 costs 1 and param[1] 3
			// costs 3.
			return true;
		}
	}
}
