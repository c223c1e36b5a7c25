/*
 * Reveals information about a map object in the message window when an effect trigger fires. Each
 * trigger handler picks which participant is the analysing source and which is the analysed
 * receiver, then calls Run. Run draws the param[2] lottery and adds the source's Intellect to the
 * analysis level for Mental effects. It rejects receivers whose Level exceeds param[1] plus
 * this.level times param[3]. On success it pushes a name and description line, then cumulative
 * sections chosen by param[0]: 1 adds life, stamina and spirit, 2 adds extended status, 3 adds
 * drops, and 4 adds skills for characters. One StringBuilder is cleared and reused for each
 * section.
 */
namespace RogueLive.Effects
{
	/// <summary>分析。</summary>
	/// <remarks>
	/// 公開：引数１（表示情報段階１基本、２ステータス、３ドロップ、４スキル）、引数２（分析レベル）、引数３（発生確率）、引数４（効果レベル係数）
	/// </remarks>
	public class Analyze : Base
	{
		/// <summary>生成。</summary>
		/// <param name="info">エフェクト情報。</param>
		public Analyze(EffectInfo info)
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
			// The attacker analyses itself, so the source and the receiver are the same object.
			return Run(attackObj, attackObj);
		}

		/// <summary>他者攻撃時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。他者。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj);
		}

		/// <summary>自身被ダメージ時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。自身。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
		{
			return Run(attackObj, damageObj);
		}

		/// <summary>他者被ダメージ時処理。</summary>
		/// <param name="attackObj">攻撃オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
		{
			// The arguments are swapped here: the damaged object is the source, and the attacker
			// is the object analysed.
			return Run(damageObj, attackObj);
		}

		/// <summary>投擲処理。</summary>
		/// <param name="throwObj">投擲オブジェクト。</param>
		/// <param name="thrownObj">被投擲オブジェクト。。</param>
		/// <returns>成功。</returns>
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)
		{
			return Run(throwObj, thrownObj);
		}

		/// <summary>被投擲衝突処理。</summary>
		/// <param name="throwObj">投擲オブジェクト。</param>
		/// <param name="thrownObj">被投擲オブジェクト。</param>
		/// <param name="damageObj">被ダメオブジェクト。</param>
		/// <param name="damage">ダメージ値。</param>
		/// <returns>成功。</returns>
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
		{
			return Run(thrownObj, damageObj);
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
			return Run(useObj, useObj);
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
			// The receiver is whatever GetTargetObject returns for the user. A null target makes
			// Run return false, even though the motion flow above has already been set.
			return Run(useObj, GetTargetObject(useObj, 1));
		}

		/// <summary>自身騎乗時処理。</summary>
		/// <param name="rideObj">騎乗オブジェクト。自身。</param>
		/// <param name="riddenObj">被騎乗オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
		{
			return Run(rideObj, riddenObj);
		}

		/// <summary>他者騎乗時処理。</summary>
		/// <param name="rideObj">騎乗オブジェクト。</param>
		/// <param name="riddenObj">被騎乗オブジェクト。</param>
		/// <returns>成功。</returns>
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
		{
			return Run(riddenObj, rideObj);
		}

		/// <summary>実行。</summary>
		/// <param name="serveObj">発生オブジェクト。</param>
		/// <param name="receiveObj">発動オブジェクト。</param>
		/// <returns>効果結果。</returns>
		private bool Run(MapObject serveObj, MapObject receiveObj)
		{
			// Both ends must exist. A null on either side fails before the lottery is drawn, so no
			// chance roll is spent.
			if (receiveObj == null || serveObj == null)
			{
				return false;
			}

			//公開
			int target = (int)param[0];
			int level = (int)param[1];
			float rate = param[2];
			int status = (int)param[3];

			// param[2] is the success chance. A failed draw returns false without any sound or
			// message.
			if (!Lottery(rate))
			{
				return false;
			}

			//魔法分析
			switch (GetAffectType(0.0f))
			{
				//魔法値調整
				case AffectType.Mental:
					{
						// Only Mental effects add the source's Intellect. For example, param[1] 5
						// with Intellect 4 gives an analysis level of 9, while any other affect
						// type keeps 5.
						level += serveObj.Intellect;
					}
					break;
			}

			//レベル
			if (receiveObj.Level > (level + this.level * status))
			{
				// This branch runs when the receiver's Level is strictly greater than level +
				// this.level * param[3]. With level 9, this.level 2 and param[3] 3, the limit is
				// 15, so Level 15 passes and Level 16 lands here.
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
				CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss);
				CommonObjects.messageWindow.Push("分析レベルが足りない", serveObj);
				return false;
			}

			//メッセージ
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
			CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);

			// The header line is pushed on every success, even when param[0] is 0 and no section
			// follows.
			CommonObjects.messageWindow.Push(string.Format("Lv{0} {1}\n{2}", receiveObj.Level, receiveObj.param.FullName, Utility.ReplaceTagText(receiveObj.param.detail)));

			//項目作成
			System.Text.StringBuilder strBuf = new System.Text.StringBuilder(256);

			//基本情報表示
			if (target >= 1)
			{
				CommonObjects.messageWindow.Push(string.Format("ライフ:{0}/{1} スタミナ:{2}/{3} スピリット:{4}/{5}",
																receiveObj.Life, receiveObj.status.life.Max,
																receiveObj.Stamina, receiveObj.status.stamina.Max,
																receiveObj.Spirit, receiveObj.status.spirit.Max));
			}

			//ステータス情報表示
			if (target >= 2)
			{
				// Length is reset before each section because all sections share the same builder.
				strBuf.Length = 0;
				for (int i = 0, max = Status.ExtendParametersList.Length; i < max; i++)
				{
					Status.ExtendParameters extendParam = Status.ExtendParametersList[i];
					strBuf.AppendFormat("{0}:{1} ", Status.GetParamName(extendParam), receiveObj.status[extendParam]);
				}
				CommonObjects.messageWindow.Push(strBuf.ToString());
			}

			//ドロップ情報表示
			if (target >= 3)
			{
				strBuf.Length = 0;

				strBuf.Append("アイテム:");
				DropTable.Param dropTableParam = CommonObjects.dropTable[receiveObj.ID];
				// If the receiver's ID has no drop table entry, only the item label is pushed,
				// with no money or experience.
				if (dropTableParam != null)
				{
					//アイテム
					for (int i = 0; i < DropTable.dropItemMax; i++)
					{
						DropTable.DropItem item = dropTableParam.GetDropItem(i);
						// Empty slots are skipped, so the line lists only valid drop items, each
						// followed by a space.
						if (item.Valid())
						{
							MapObjectTable.Param itemParam = CommonObjects.mapObjectTable[item.id];
							strBuf.AppendFormat("{0} ", itemParam.Name);
						}
					}
					//お金、報酬
					strBuf.AppendFormat("{0}CB ", dropTableParam.money);
					strBuf.AppendFormat("{0}EXP", dropTableParam.exp);
				}

				CommonObjects.messageWindow.Push(strBuf.ToString());
			}

			//スキル情報表示
			if (target >= 4 && receiveObj.IsCharacter)
			{
				strBuf.Length = 0;

				//スキル
				strBuf.Append("スキル:");
				for (int i = 0; i < ActionTable.skillMax; i++)
				{
					// Skills are read only after the IsCharacter test, through a cast to
					// CharacterObject.
					ActionTable.SkillParam actionParam = (receiveObj as CharacterObject).actionParam.GetSkill(i);
					if (actionParam.Valid())
					{
						SkillTable.Param skillParam = CommonObjects.skillTable[actionParam.id];

						// A non-empty nickname replaces the skill table name. A level above 1
						// appends a suffix, so level 3 prints as name+3, while level 1 prints the
						// bare name.
						strBuf.Append(actionParam.nickName.Length > 0 ? actionParam.nickName : skillParam.name);
						if (actionParam.level > 1)
						{
							strBuf.Append("+" + actionParam.level);
						}
						strBuf.Append(" ");
					}
				}

				CommonObjects.messageWindow.Push(strBuf.ToString());
			}

			// True means the level check passed and the header was shown, however many sections
			// param[0] selected.
			return true;
		}
	}
}
