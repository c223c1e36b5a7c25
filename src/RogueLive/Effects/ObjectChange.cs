/*
 * Effect types deriving from Base, each routing trigger callbacks (attack, damage, throw, use,
 * ride and, for some, step end or buff ticks) into a private Run that checks its target and rolls
 * Lottery with Param.Lottery before acting. ObjectChange turns a non-player object into another
 * object, holding its effectFlow on a wait job until the coroutine ends. Picking queues an open
 * job on the actor's actionFlow that starts a door or treasure-box event, and PlaySE plays the
 * sound numbered by Param.ID. RecoverStatus adds to one status at once, RegenerateStatus and
 * Redece push buffs that act over later steps, and Rescue asks a yes/no question and, on the first
 * choice, applies loss processing and moves to camp. Picking and Rescue keep their target in
 * fields so that jobs run later by the flows can reach it.
 */
using RogueLive;
using RogueLive.Events;
using System.Collections;
using System.Collections.Generic;

namespace RogueLive.Effects
{
	// オブジェクト変化
	public class ObjectChange : Base
	{
		public ObjectChange(EffectInfo info) : base(info) {}
		/// <summary>
		/// The trigger decides which side is changed: the attacker for self-triggers, the other
		/// party (hit, thrown or ridden object) otherwise, and for UseOther the object returned by
		/// GetTargetObject.
		/// </summary>
		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)					{ return Run(attackObj); }
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)					{ return Run(damageObj); }
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)						{ return Run(damageObj); }
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)					{ return Run(attackObj); }
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)										{ return Run(thrownObj); }
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)	{ return Run(damageObj); }
		/// <summary>
		/// With Flag.Motion set, the activate motion is queued on the user's effectFlow before Run;
		/// this class, Redece and Rescue pass true here, the others pass false.
		/// </summary>
		public override bool UseSelf(MapObject useObj)																{ if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, true); return Run(useObj); }
		public override bool UseOther(MapObject useObj)																{ if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, true); return Run(GetTargetObject(useObj)); }
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)										{ return Run(riddenObj); }
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)									{ return Run(rideObj); }
		// ステップ終了処理
		public override bool StepEndProcess(MapObject obj)															{ int turn = (int)param[Param.RunTurn]; if(CommonObjects.Step - obj.Step >= turn - 1) return Run(obj); else return false; }
		// 内容
		private bool Run(MapObject receiveObj)
		{
			// 対象が存在しているか
			if(receiveObj == null)
				return false;
			// パラメータ
			int id = (int)param[Param.ID];
			int turn = (int)param[Param.RunTurn];
			float lottery = param[Param.Lottery];
			// 当たりか
			if(!Lottery(lottery) || receiveObj.IsPlayer)	// プレイヤーには使えない
				return false;
			// 足元・持ち上げているオブジェクトが無い場合のみ処理可能
			if(receiveObj.underObject == null && receiveObj.liftUpObject == null)
			{
				// The flow is cleared first so that the JobWait pushed here is the front entry
				// that Change pops once the object change has finished.
				receiveObj.effectFlow.Clear();
				receiveObj.effectFlow.PushBack(Utility.JobWait);
				// The coroutine is started through GameManager, and Run returns true at once while
				// the change is still in progress.
				GameManager.CallStartCoroutine(Change(receiveObj));
				return true;
			}
			// An object that stands on something or is lifting something is left unchanged.
			return false;
		}
		// 変化
		private IEnumerator Change(MapObject obj)
		{
			// Param.ID is the object id handed to Utility.ChangeObject, read when the coroutine
			// starts rather than in Run.
			int id = (int)param[Param.ID];
			yield return Utility.ChangeObject(obj, id);
			// Removes the JobWait pushed in Run, letting the object's effect flow go on.
			obj.effectFlow.PopFront();
		}
	}

	// 解錠
	public class Picking : Base
	{
		/// <summary>
		/// Both fields are set only by a successful Run and read later by JobOpen; a newer success
		/// overwrites them.
		/// </summary>
		private MapObject keyObj;			// 解錠したオブジェクト
		private EventBase keyEvent;			// 解錠したイベント
		public Picking(EffectInfo info) : base(info) {}
		/// <summary>
		/// Run takes (opener, locked object): the first argument's actionFlow receives the open
		/// job, the second is searched for events.
		/// </summary>
		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)						{ return Run(attackObj, attackObj); }
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)					{ return Run(attackObj, damageObj); }
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)						{ return Run(attackObj, damageObj); }
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)					{ return Run(damageObj, attackObj); }
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)										{ return Run(throwObj, thrownObj); }
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)	{ return Run(thrownObj, damageObj); }
		public override bool UseSelf(MapObject useObj)																{ if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, false); return Run(useObj, useObj); }
		public override bool UseOther(MapObject useObj)																{ if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, false); return Run(useObj, GetTargetObject(useObj)); }
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)										{ return Run(rideObj, riddenObj); }
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)									{ return Run(riddenObj, rideObj); }

		// 内容
		private bool Run(MapObject serveObj, MapObject receiveObj)
		{
			// 対象が存在しているか
			if(receiveObj == null || serveObj == null)
				return false;
			// パラメータ
			int id = (int)param[Param.ID];
			float lottery = param[Param.Lottery];
			// 当たりか
			if(!Lottery(lottery))
				return false;
			// Only the first enabled door or treasure-box event decides the outcome; after a
			// failure the loop breaks, so later events are never tried.
			if(receiveObj.eventInfo != null)			// イベントが存在しているか
			{
				// イベント動作
				for(int i=0, length=receiveObj.eventInfo.Count; i<length; ++i)
				{
					EventParam evtparam = receiveObj.eventInfo[i];
					if(!evtparam.enable)
						continue;
					// ドア
					if(evtparam.type == Events.Type.Door)
					{
						DoorEvent ev = evtparam.executor as DoorEvent;
						// 鍵が開けられるか
						if(ev.CanOpen(this))
						{
							// Stored before queueing because JobOpen reads these fields when the
							// action flow runs it.
							keyObj = serveObj;
							keyEvent = ev;
							ev.picking = this;
							// 開ける
							serveObj.actionFlow.Clear();
							// Clearing the opener's actionFlow drops any queued actions so the
							// open job runs next.
							serveObj.actionFlow.PushBack(new Carving.JobFlow.Job(JobOpen));
							return true;
						}
						// For a failed door the key item message has priority: using a key item
						// always reports that the item does not open it, even if the door is
						// unlocked.
						CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
						// 鍵が合わない
						if(itemParam != null)
						{
							// The item name comes from mapObjectTable indexed by the key item's
							// id.
							CommonObjects.messageWindow.Push(CommonObjects.mapObjectTable[itemParam.id].Name + "では開かない");
						}
						// そもそも鍵が掛かっていない
						else if(ev.GetLevel() <= 0)
						{
							CommonObjects.messageWindow.Push("鍵はかかっていない");
						}
						// 鍵開けレベルが足りない
						else
						{
							CommonObjects.messageWindow.Push("鍵開けレベルが足りない");
						}
						break;
					}
					// 宝箱
					else if(evtparam.type == Events.Type.TreasureBox)
					{
						// Unlike the door branch, a treasure box gives no key-item message; only
						// the unlocked and level-too-low cases are reported.
						TreasureBoxEvent ev = evtparam.executor as TreasureBoxEvent;
						// 鍵が開けられるか
						if(ev.CanOpen(this))
						{
							keyObj = serveObj;
							keyEvent = ev;
							ev.picking = this;
							// 開ける
							serveObj.actionFlow.Clear();
							serveObj.actionFlow.PushBack(new Carving.JobFlow.Job(JobOpen));
							return true;
						}
						// そもそも鍵が掛かっていない
						else if(ev.GetLevel() <= 0)
						{
							CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
							CommonObjects.messageWindow.Push("鍵はかかっていない");
						}
						// 鍵開けレベルが足りない
						else
						{
							CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
							CommonObjects.messageWindow.Push("鍵開けレベルが足りない");
						}
						break;
					}
				}
			}
			return false;
		}
		// 鍵開け
		private bool JobOpen()
		{
			// The event is started from the stored opener with the Touch flag; the job then
			// returns false, as JobChoice does once a choice is made.
			keyEvent.Start(keyObj, Events.ActivateFlag.Touch);
			return false;
		}
		// 鍵開けレベルを取得
		public int GetLevel()
		{
			// Picking strength is Param.Value plus the effect level; Value 2 with level 1 gives 3.
			return (int)(param[Param.Value]) + level;
		}
		// アイテムを取得
		public int ItemID()
		{
			// Returns 0 when no key item was used.
			return itemParam != null ? itemParam.id : 0;
		}
		// アイテムを使用したか
		public bool UseKey()
		{
			return(itemParam != null);
		}
	}

	// SE再生
	public class PlaySE : Base
	{
		/// <summary>
		/// Besides the usual triggers, StepEndProcess and BuffProcess also call Run, so the sound
		/// can play at every step end or buff tick.
		/// </summary>
		public PlaySE(EffectInfo info) : base(info) {}
		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)						{ return Run(attackObj); }
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)					{ return Run(damageObj); }
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)						{ return Run(damageObj); }
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)					{ return Run(attackObj); }
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)										{ return Run(thrownObj); }
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)	{ return Run(damageObj); }
		public override bool UseSelf(MapObject useObj)																{ if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, false); return Run(useObj); }
		public override bool UseOther(MapObject useObj)																{ if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, false); return Run(GetTargetObject(useObj)); }
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)										{ return Run(riddenObj); }
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)									{ return Run(rideObj); }
		// ステップ終了時処理
		public override bool StepEndProcess(MapObject obj)															{ return Run(obj); }
		// バフ継続時処理
		public override bool BuffProcess(MapObject obj, int remainStep)												{ return Run(obj); }
		// 内容
		private bool Run(MapObject serveObj)
		{
			// ItemID
			int id = (int)param[Param.ID];
			// Param.ID is cast straight to SoundManager.SE, so it must hold a valid sound enum
			// value.
			float lottery = param[Param.Lottery];
			// ターゲットが存在しているか
			if(serveObj == null)
				return false;
			// 当たりか
			if(!Lottery(lottery))
				return false;
			// SEを再生
			CommonObjects.soundManager.PlaySE((SoundManager.SE)id);
			return true;
		}
	}

	// ステータス回復
	public class RecoverStatus : Base
	{
		/// <summary>
		/// Selects which status Run adds to.
		/// </summary>
		private readonly Status.ExtendParameters extend;		// 再生
		public RecoverStatus(EffectInfo info, Status.ExtendParameters extend) : base(info) { this.extend = extend; }
		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)						{ return Run(attackObj, attackObj); }
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)					{ return Run(attackObj, damageObj); }
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)						{ return Run(attackObj, damageObj); }
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)					{ return Run(damageObj, attackObj); }
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)										{ return Run(throwObj, thrownObj); }
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)	{ return Run(thrownObj, damageObj); }
		public override bool UseSelf(MapObject useObj)																{ if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, false); return Run(useObj, useObj); }
		/// <summary>
		/// UseOther targets GetTargetCharacter here, where ObjectChange and Picking use
		/// GetTargetObject.
		/// </summary>
		public override bool UseOther(MapObject useObj)																{ if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, false); return Run(useObj, GetTargetCharacter(useObj)); }
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)										{ return Run(rideObj, riddenObj); }
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)									{ return Run(riddenObj, rideObj); }

		// 内容
		private bool Run(MapObject serveObj, MapObject receiveObj)
		{
			// 対象が存在しているか
			if(receiveObj == null || serveObj == null)
				return false;
			// パラメータ
			float value = param[Param.Value];
			float lottery = param[Param.Lottery];
			// Param.Attack is a multiplier on the server's attack stat, added to the recovery
			// below.
			float ratio = param[Param.Attack];
			// 当たりか
			if(!Lottery(lottery))
				return false;
			// 搾取
			float recover = value + level;
			// Recovery is Value + level plus the server's PoisonAttack (Physical) or MentalAttack
			// (Mental) times ratio; other affect types add nothing. Value 10, level 2,
			// PoisonAttack 5, ratio 0.5 gives 14.5.
			switch(GetAffectType())
			{
				case AffectType.Physical:	recover += serveObj.PoisonAttack * ratio;	break;
				case AffectType.Mental:		recover += serveObj.MentalAttack * ratio;	break;
			}
			// The receiver's recovery rate from ReduceRecovery/IncreaseRecovery scales the sum;
			// with 0.8, 14.5 becomes 11.6, shown as 12 after CeilToInt.
			recover *= receiveObj.GetDamageCollectionRate(Type.ReduceRecovery, Type.IncreaseRecovery);
			// 回復
			switch(extend)
			{
				case Status.ExtendParameters.Life:			receiveObj.Life += recover;			break;
				case Status.ExtendParameters.Stamina:		receiveObj.Stamina += recover;		break;
				case Status.ExtendParameters.Spirit:		receiveObj.Spirit += recover;		break;
				case Status.ExtendParameters.Resistance:	receiveObj.Resistance += recover;	break;
				case Status.ExtendParameters.MentalDefence:	receiveObj.MentalDefence += recover; break;
				// Any other status returns false before any sound, particle or message.
				default:									return false;
			}
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
			CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
			// Movement stops before the message and number popup.
			receiveObj.StopMove();	// 動作停止
			CommonObjects.messageWindow.Push(receiveObj.Name + "の" + Status.GetParamName(extend) + "が" + UnityEngine.Mathf.CeilToInt(recover) + "回復した", receiveObj);
			CommonObjects.effectDisplay.Recovery(UnityEngine.Mathf.CeilToInt(recover), receiveObj);	// エフェクト表\示
			return true;
		}
	}
	
	// ダメージ軽減
	public class Redece : Base
	{
		public Redece(EffectInfo info) : base(info) {}
		/// <summary>
		/// Gives a label for the reduction types listed and null for any other type, which then
		/// shows in Run's message.
		/// </summary>
		public override string BuffName()
		{
			switch(param.type)
			{
				case Type.ReduceSlash:		return "切り軽減";
				case Type.ReduceSting:		return "刺し軽減";
				case Type.ReduceStrike:		return "叩き軽減";
				case Type.ReduceHeat:		return "高温軽減";
				case Type.ReduceCold:		return "低温軽減";
				case Type.ReducePoison:		return "毒軽減";
				case Type.ReduceRecovery:	return "回復軽減";
			}
			return null;
		}
		/// <summary>
		/// Non-character receivers become null through the cast, and Run then fails.
		/// </summary>
		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)						{ return Run(attackObj, attackObj as CharacterObject); }
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)					{ return Run(attackObj, damageObj as CharacterObject); }
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)						{ return Run(attackObj, damageObj as CharacterObject); }
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)					{ return Run(damageObj, attackObj as CharacterObject); }
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)										{ return Run(throwObj, thrownObj as CharacterObject); }
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)	{ return Run(thrownObj, damageObj as CharacterObject); }
		public override bool UseSelf(MapObject useObj)																{ if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, true); return Run(useObj, useObj as CharacterObject); }
		public override bool UseOther(MapObject useObj)																{ if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, true); return Run(useObj, GetTargetCharacter(useObj)); }
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)										{ return Run(rideObj, riddenObj as CharacterObject); }
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)									{ return Run(riddenObj, rideObj as CharacterObject); }
		// 内容
		private bool Run(MapObject serveObj, CharacterObject receiveObj)
		{
			// 対象が存在しているか
			if(receiveObj == null)
				return false;
			// パラメータ
			float reduce = param[Param.Reduce];
			int buffTurn = (int)param[Param.RunTurn];
			float lottery = param[Param.Lottery];
			// 当たりか
			if(!Lottery(lottery))
				return false;
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
			CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
			// The buff is stored under this effect's name for GetBuffStep(RunTurn) steps; the
			// actual reduction is read later through ReduceRate.
			receiveObj.buffs.PushBuff(name, this, GetBuffStep(buffTurn));
			receiveObj.StopMove();	// 動作停止
			CommonObjects.messageWindow.Push(receiveObj.Name + "に" + BuffName() + "効果", receiveObj);
			return true;
		}
		// 軽減量を取得
		public float ReduceRate()
		{
			// Returns Param.Reduce unchanged.
			return param[Param.Reduce];
		}
	}

	// 再生
	public class RegenerateStatus : Base
	{
		private readonly Status.ExtendParameters extend;		// 再生
		public RegenerateStatus(EffectInfo info, Status.ExtendParameters extend) : base(info) { this.extend = extend; }
		/// <summary>
		/// Buff label is the status name followed by the recovery word.
		/// </summary>
		public override string BuffName()							{ return Status.GetParamName(extend) + "回復"; }
		/// <summary>
		/// Receivers must be CharacterObject; the cast leaves other objects null and Run returns
		/// false.
		/// </summary>
		public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)						{ return Run(attackObj, attackObj as CharacterObject); }
		public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)					{ return Run(attackObj, damageObj as CharacterObject); }
		public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)						{ return Run(attackObj, damageObj as CharacterObject); }
		public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)					{ return Run(damageObj, attackObj as CharacterObject); }
		public override bool Thrown(MapObject throwObj, MapObject thrownObj)										{ return Run(throwObj, thrownObj as CharacterObject); }
		public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)	{ return Run(thrownObj, damageObj as CharacterObject); }
		public override bool UseSelf(MapObject useObj)																{ if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, false); return Run(useObj, useObj as CharacterObject); }
		public override bool UseOther(MapObject useObj)																{ if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, false); return Run(useObj, GetTargetCharacter(useObj)); }
		public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)										{ return Run(rideObj, riddenObj as CharacterObject); }
		public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)									{ return Run(riddenObj, rideObj as CharacterObject); }
		// ステップ終了時
		public override bool StepEndProcess(MapObject obj)															{ float value = param[Param.Value]; float ratio = param[Param.Attack];
			// Per-step recovery is Value plus the receiver's own PoisonAttack or MentalAttack
			// times Param.Attack, with no level added, unlike RecoverStatus; Value 3, MentalAttack
			// 4, ratio 0.25 for Mental gives 4.
			switch(GetAffectType())
			{
				case AffectType.Physical:	value += obj.PoisonAttack * ratio;	break;
				case AffectType.Mental:		value += obj.MentalAttack * ratio;	break;
			}
			// Scaled by the same recovery rate used by RecoverStatus.
			value *= obj.GetDamageCollectionRate(Type.ReduceRecovery, Type.IncreaseRecovery);
			// 回復
			switch(extend)
			{
				case Status.ExtendParameters.Life:			obj.Life += value;			break;
				case Status.ExtendParameters.Stamina:		obj.Stamina += value;		break;
				case Status.ExtendParameters.Spirit:		obj.Spirit += value;		break;
				case Status.ExtendParameters.Resistance:	obj.Resistance += value;	break;
				case Status.ExtendParameters.MentalDefence:	obj.MentalDefence += value; break;
				// An unsupported status changes nothing yet the method still returns true.
				default: break;
			}
			// A non-zero Param.Command shows the recovered amount as a popup, passing 30 as an
			// extra argument.
			if(param[Param.Command] != 0)
				CommonObjects.effectDisplay.Recovery(UnityEngine.Mathf.CeilToInt(value), obj, 30);
			return true;
		}
		private bool Run(MapObject serveObj, CharacterObject receiveObj)
		{
			// 対象が存在しているか
			if(receiveObj == null)
				return false;
			// パラメータ
			float value = param[Param.Value];
			int buffTurn = (int)param[Param.RunTurn];
			float lottery = param[Param.Lottery];
			float pre = param[Param.Command];
			float ratio = param[Param.Attack];
			// 当たりか
			if(!Lottery(lottery))
				return false;
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
			CommonObjects.messageWindow.Push(Status.GetParamName(extend) + "がじょじょに回復", receiveObj);
			// Run changes no status itself; the recovery comes from this buff, whose steps call
			// BuffProcess.
			receiveObj.buffs.PushBuff(name, this, GetBuffStep(buffTurn));
			receiveObj.StopMove();	// 動作停止
			CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
			return true;
		}
		// 状態異常
		public override bool BuffProcess(MapObject obj, int remainStep)
		{
			// Each buff tick applies one StepEndProcess recovery; remainStep is not used.
			return StepEndProcess(obj);
		}
	}

	// 救助スペル
	public class Rescue : Base
	{
		/// <summary>
		/// Keeps the player between Run, JobChoice and Move.
		/// </summary>
		private MapObject obj;
		public Rescue(EffectInfo info) : base(info) {}
		/// <summary>
		/// Only self-use is handled; a non-player user fails the cast and Run returns false.
		/// </summary>
		public override bool UseSelf(MapObject useObj)			{ if(param[Flag.Motion]) useObj.SetActivateMotionFlow(useObj.effectFlow, true); return Run(useObj as PlayerObject); }

		// 内容
		private bool Run(PlayerObject receiveObj)
		{
			// 対象が存在しているか
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			// The click sound plays even when this null check fails.
			if(receiveObj == null)
				return false;
			// パラメータ
			float money = param[Param.Value];
			float exp = param[Param.RunTurn];
			float item = param[Param.Lottery];
			obj = receiveObj;
			// The fee is the player's money times Param.Value, capped at DeadMoneyMax and rounded
			// up; Money 1000 at rate 0.3 gives 300, or the cap if that is lower.
			int PayMoney = UnityEngine.Mathf.CeilToInt(UnityEngine.Mathf.Min(CommonObjects.saveManager.saveData.player.Money * money, ParamTable.DeadMoneyMax));
			CommonObjects.choicesSelecter.OpenWindow(PayMoney + "CB払ってキャンプに戻りますか？", ChoicesSelecter.yesNo);
			receiveObj.effectFlow.Clear();
			// JobChoice replaces everything queued on the player's effectFlow and is polled until
			// it returns false.
			receiveObj.effectFlow.PushBack(new Carving.JobFlow.Job(JobChoice));
			return true;
		}
		// 選択処理
		private bool JobChoice()
		{
			// Result 0 goes ahead with the rescue and 1 declines; any other result returns true so
			// the job is polled again.
			switch(CommonObjects.choicesSelecter.UpdateWindow())
			{
				case 0:
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
					// 復活アイテムを使用した
					if(itemParam != null && !itemParam[ItemTable.Flag.Infinity])
						ItemBag.AutoPop(new MapObjectState{id=itemParam.id}, 1, itemParam);
					obj.effectFlow.Clear();
					// The choice job is replaced with JobWait, which Move pops before moving to
					// camp.
					obj.effectFlow.PushBack(Utility.JobWait);
					CommonObjects.effectDisplay.RaycastTarget = true;
					GameManager.CallStartCoroutine(Move());
					return true;
				case 1:
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
					// On declining, the item is put back only when it is reusable and not
					// Infinity.
					if(itemParam != null && !itemParam[ItemTable.Flag.Infinity] && itemParam[ItemTable.Flag.Reuse])
						ItemBag.AutoPush(new MapObjectState{id=itemParam.id}, 1, itemParam);
					return false;
			}
			return true;
		}
		private IEnumerator Move()
		{
			float moneyRate = param[Param.Value];
			float expRate = param[Param.RunTurn];
			float itemRate = param[Param.Lottery];
			// Money, experience and item losses use Param.Value, RunTurn and Lottery as rates,
			// applied before the fade begins.
			Utility.LostProcess(moneyRate, expRate, itemRate);
			// クロスフェードで出る
			CommonObjects.effectDisplay.FadeOut(0f);
			// Waits one frame at a time until the fade finishes.
			while(CommonObjects.effectDisplay.FadeRunning())
				yield return null;
			// 死亡時ペナルティ
			GameManager.Player.buffs.Clear();
			GameManager.Player.StatusAjustment();
			++CommonObjects.Records.Rescue;
			// 移動終了
			obj.effectFlow.PopFront();
			// キャンプへ戻る
			yield return Utility.MoveCamp(CommonObjects.saveManager.saveData.campID);
		}
	}
}
