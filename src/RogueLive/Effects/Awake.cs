namespace RogueLive.Effects
{
	/// <summary>覚醒。</summary>
	/// <remarks>
	/// 公開：引数１（効果有効距離）、引数３（発生確率）
	/// </remarks>
	public class Awake : Base
	{
		/// <summary>生成。</summary>
		/// <param name="info">エフェクト情報。</param>
		public Awake(EffectInfo info)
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
			return Run(attackObj);
		}

		/// <summary>他者攻撃時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。他者。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			// Each handler centres the effect on one object only, and which object it is differs
			// from handler to handler.
			return Run(damageObj);
		}

		/// <summary>自身被ダメージ時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。自身。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(damageObj);
		}

		/// <summary>他者被ダメージ時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj);
		}

		/// <summary>投擲処理。</summary>
		/// <param name="throwObj">投擲オブジェクト。</param>
		/// <param name="thrownObj">被投擲オブジェクト。。</param>
		/// <returns>成功。</returns>
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
			return Run(thrownObj);
		}

		/// <summary>被投擲衝突処理。</summary>
		/// <param name="throwObj">投擲オブジェクト。</param>
		/// <param name="thrownObj">被投擲オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run(damageObj);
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
			return Run(useObj);
		}

		/// <summary>他者使用処理。</summary>
		/// <param name="useObj">使用オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool UseOther(MapObject useObj)
		{
			if (param[Flag.Motion])
			{
				useObj.SetActivateMotionFlow(useObj.effectFlow, false);
			}
			return Run(GetTargetObject(useObj, 1));
		}

		/// <summary>自身騎乗時処理。</summary>
		/// <param name="rideObj">騎乗オブジェクト。自身。</param>
		/// <param name="riddenObj">被騎乗オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
			return Run(riddenObj);
		}

		/// <summary>他者騎乗時処理。</summary>
		/// <param name="rideObj">騎乗オブジェクト。</param>
		/// <param name="riddenObj">被騎乗オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
			return Run(rideObj);
		}

		/// <summary>ステップ終了時処理。</summary>
		/// <param name="obj">オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool StepEndProcess(MapObject obj)
		{
			return Run(obj);
		}

		/// <summary>バフ処理。</summary>
		/// <param name="obj">オブジェクト。</param>
		/// <param name="remainStep">残りステップ。</param>
		/// <returns>成功。</returns>
		public override bool BuffProcess(MapObject obj, int remainStep)
		{
			return Run(obj);
		}

		/// <summary>実行。</summary>
		/// <param name="serveObj">発生オブジェクト。</param>
		/// <returns>効果結果。</returns>
		private bool Run(MapObject serveObj)
		{
			if (serveObj == null)
			{
				return false;
			}

			//公開
			int param0 = (int)param[0];
			// param[0] is used for both range arguments. param[1] is not read.
			float rate = param[2];

			// The roll happens on every trigger, including every step end and every buff tick, so
			// chance applies each time.
			if (!Lottery(rate))
			{
				return false;
			}

			//エフェクト範囲
			var objs = GameManager.Map.GetRoundMapObjects(serveObj.pos, serveObj.dir, param0, param0, RogueLive.NodeTypes.Character);

			//対象ありフラグ
			bool isTargetValid = objs.Count > 0;

			// Every character found in range is made to take an attack decision.
			for (int i = 0, max = objs.Count; i < max; i++)
			{
				MapObject obj = objs[i];

				//アクション
				obj.ActivateAction(MapObjectController.Decide.Attack);

				if (param[Flag.Motion])
				{
					CommonObjects.particleManager.Play(obj.pos.ToWorldPosition(), ParticleManager.Type.Hit);
				}
			}
			// isTargetValid is read before this Clear, which empties the list the count came from.
			objs.Clear();

			if (isTargetValid)
			{
				// Sound and hit particles play only when the Motion flag is set. The actions
				// happen either way.
				if (param[Flag.Motion])
				{
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Jam);
				}
			}

			// Returns false when nobody was in range, even if the roll passed.
			return isTargetValid;
		}
	}
}
