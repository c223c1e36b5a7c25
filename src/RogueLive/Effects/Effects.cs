/*
 * Defines six effects built on Base: lowering stats, summoning allies, removing all summons,
 * taming an enemy, returning tamed companions to their table role, and enchanting a weapon. Each
 * class routes the Base trigger hooks (attack, damage, throw, use, ride) into a private Run that
 * takes a serving object and a receiving object. Which side plays which role differs by hook and
 * by class. Run reads its numbers from the inherited param array, and most classes first pass a
 * Lottery roll on param[2]. Results go out through the shared CommonObjects sound, particle and
 * message managers. StatusDown and WeaponBuff push themselves onto the receiver's buffs and keep
 * their state in fields that Serialize and Deserialize carry across saves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AssetBundles;

namespace RogueLive.Effects
{
    /// <summary>
    /// Lowers a group of a character's stats when a success roll and a resistance check both pass,
    /// then stays on the target as a timed buff that carries the amount in data.
    /// </summary>
    public class StatusDown : Base
    {
        /// <summary>
        /// Only this struct goes through JsonUtility, so type and extend are never written to the
        /// save; they are set only by the constructor.
        /// </summary>
        [Serializable]
        struct Data
        {
            /// <summary>
            /// Amount subtracted from each affected stat. Run sets it to param[0] plus level plus
            /// an attack-scaled bonus, truncated to short.
            /// </summary>
            public short value;
        }

        /// <summary>
        /// Chooses which stat group StatusAjustment lowers; extend is read only in the Other case
        /// and in the display name.
        /// </summary>
        readonly StatusChange.Type type;
        readonly Status.ExtendParameters extend;

        Data data;

        public StatusDown(EffectInfo info, StatusChange.Type type, Status.ExtendParameters extend) : base(info)
        {
            this.type = type;
            this.extend = extend;
        }

        public override string BuffName()
        {
            // The display name is the StatusChange stat name followed by a fixed suffix, so it
            // follows both type and extend.
            return StatusChange.StatusName(type, extend) + "ダウン";
        }

        public override void Serialize(RogueLive.Save.Buffs.Effect save)
        {
            base.Serialize(save);
            // base.Serialize writes the shared state first; only data is added as json.
            save.json = JsonUtility.ToJson(data);
        }

        public override void Deserialize(string name, string json)
        {
            base.Deserialize(name, json);
            // Restores data.value so that a loaded buff uses the same amount in StatusAjustment as
            // before saving.
            data = JsonUtility.FromJson<Data>(json);
        }

        public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
        {
            // The hooks differ only in which object serves and which receives. The receiver is
            // cast with as, so a non-character target becomes null and Run returns false. Here the
            // attacker debuffs itself.
            return Run(attackObj, attackObj as CharacterObject);
        }

        public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
        {
            // The attacker serves and the damaged object receives.
            return Run(attackObj, damageObj as CharacterObject);
        }

        public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
        {
            return Run(attackObj, damageObj as CharacterObject);
        }

        public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
        {
            // The roles swap here: the damaged object serves and the attacker receives the debuff.
            return Run(damageObj, attackObj as CharacterObject);
        }

        public override bool Thrown(MapObject throwObj, MapObject thrownObj)
        {
            return Run(throwObj, thrownObj as CharacterObject);
        }

        public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
        {
            // The thrown object, not the thrower, serves, so its own attack values scale the
            // amount.
            return Run(thrownObj, damageObj as CharacterObject);
        }

        public override bool UseSelf(MapObject useObj)
        {
            // The motion flow is set before Run, so it plays even when the roll or the resistance
            // check then fails.
            if (param[Flag.Motion])
            {
                useObj.SetActivateMotionFlow(useObj.effectFlow);
            }
            return Run(useObj, useObj as CharacterObject);
        }

        public override bool UseOther(MapObject useObj)
        {
            if (param[Flag.Motion])
            {
                useObj.SetActivateMotionFlow(useObj.effectFlow);
            }
            // The target comes from GetTargetCharacter; a null result makes Run return false.
            return Run(useObj, GetTargetCharacter(useObj));
        }

        public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
        {
            return Run(rideObj, riddenObj as CharacterObject);
        }

        public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
        {
            // The ridden object serves and the rider receives.
            return Run(riddenObj, rideObj as CharacterObject);
        }

        /// <summary>
        /// Subtracts data.value from every stat in the group chosen by type. For example, value 5
        /// with Weapon lowers slash, sting and strike attack by 5 each. Returns true for any type,
        /// including one that no case handles.
        /// </summary>
        public override bool StatusAjustment(RogueLive.Status.ExtendStatus status)
        {
            switch (type)
            {
                case StatusChange.Type.Weapon:
                    {
                        status[Status.ExtendParameters.SlashAttack] -= data.value;
                        status[Status.ExtendParameters.StingAttack] -= data.value;
                        status[Status.ExtendParameters.StrikeAttack] -= data.value;
                        break;
                    }

                case StatusChange.Type.Defence:
                    {
                        status[Status.ExtendParameters.SlashDefence] -= data.value;
                        status[Status.ExtendParameters.StingDefence] -= data.value;
                        status[Status.ExtendParameters.StrikeDefence] -= data.value;
                        break;
                    }

                case StatusChange.Type.Base:
                    {
                        status[Status.ExtendParameters.Life] -= data.value;
                        status[Status.ExtendParameters.Stamina] -= data.value;
                        status[Status.ExtendParameters.Spirit] -= data.value;
                        break;
                    }

                case StatusChange.Type.Other:
                    {
                        status[extend] -= data.value;
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// Chooses the resistance check. Mental-side stats under Other use ZeroMentalDefence; all
        /// other listed cases use ZeroResistance. A type outside the four cases returns false,
        /// which Run treats as resisted.
        /// </summary>
        bool ZeroResistanceOrMentalDefence(MapObject obj, float resist)
        {
            switch (type)
            {
                case StatusChange.Type.Weapon:
                case StatusChange.Type.Defence:
                case StatusChange.Type.Base:
                    {
                        return ZeroResistance(obj, resist);
                    }

                case StatusChange.Type.Other:
                    {
                        switch (extend)
                        {
                            case Status.ExtendParameters.Spirit:
                            case Status.ExtendParameters.MentalDefence:
                            case Status.ExtendParameters.Technical:
                            case Status.ExtendParameters.Intellect:
                            case Status.ExtendParameters.MentalAttack:
                                {
                                    return ZeroMentalDefence(obj, resist);
                                }
                            default:
                                return ZeroResistance(obj, resist);
                        }                        
                    }
            }

            return false;
        }

        /// <summary>
        /// Param slots are 0 base amount, 1 step passed to GetBuffStep, 2 success rate, 3
        /// resistance value and 4 attack scaling rate.
        /// </summary>
        bool Run(MapObject serveObj, CharacterObject receiveObj)
        {
            if (receiveObj == null)
            {
                return false;
            }

            var value = param[0];
            var step = (int)param[1];
            var successRate = param[2];
            var resist = param[3];
            var affectRate = param[4];

            // 成功判定
            if (!Lottery(successRate))
            {
                // A failed roll returns with no sound, particle or message, and the receiver keeps
                // moving.
                return false;
            }

            // The resistance figure is raised by the server's poison or mental attack, chosen by
            // GetAffectType(resist); other affect types leave it unchanged.
            var t = GetAffectType(resist);
            switch (t)
            {
                case AffectType.Physical:
                    resist += serveObj.PoisonAttack;
                    break;
                case AffectType.Mental:
                    resist += serveObj.MentalAttack;
                    break;
            }

            // 状態異常抵抗判定
            if (ZeroResistanceOrMentalDefence(receiveObj, resist))
            {
                // Worked example: param[0] 3, level 2, Physical, PoisonAttack 10 and rate 0.25
                // give 5 plus ceil(2.5)=3, so 8. The GetAffectType call below takes no argument
                // and is made separately from the one that chose the resistance bonus.
                data.value = (short)(value + level);
                t = GetAffectType();
                switch (t)
                {
                    case AffectType.Physical:
                        data.value += (short)Mathf.CeilToInt(serveObj.PoisonAttack * affectRate);
                        break;
                    case AffectType.Mental:
                        data.value += (short)Mathf.CeilToInt(serveObj.MentalAttack * affectRate);
                        break;
                }
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Bad);
                CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Bad);
                // This instance itself is pushed as the buff, so data.value must already be set,
                // as it is just above, before the push and before StatusAjustment.
                receiveObj.buffs.PushBuff(name, this, GetBuffStep(step));
                receiveObj.StopMove();
                // Applies the reduction to the receiver's status right away.
                StatusAjustment(receiveObj.status);
                CommonObjects.messageWindow.Push(receiveObj.Name + "は" + StatusChange.StatusName(type, extend) + "がダウンした", receiveObj);
                return true;
            }

            // 状態異常抵抗成功
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
            CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss);                        
            // Movement is stopped on both the landed path and the resisted path.
            receiveObj.StopMove();
            return false;
        }
    }

    /// <summary>
    /// Spawns one or more map objects at the receiver over time. It can optionally turn them into
    /// fellows, and it attaches a buff scaled by the server's attack.
    /// </summary>
    public class Summon : Base
    {
        public Summon(EffectInfo info) : base(info)
        {
        }

        public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
        {
            // The roles per hook match StatusDown, but the receiver stays a MapObject; Run itself
            // checks that it is the player or a fellow.
            return Run(attackObj, attackObj);
        }

        public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
        {
            return Run(attackObj, damageObj);
        }

        public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
        {
            return Run(attackObj, damageObj);
        }

        public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
        {
            // The roles swap: the damaged object serves and the attacker is where spawning
            // happens.
            return Run(damageObj, attackObj);
        }

        public override bool Thrown(MapObject throwObj, MapObject thrownObj)
        {
            return Run(throwObj, thrownObj);
        }

        public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
        {
            return Run(thrownObj, damageObj);
        }

        public override bool UseSelf(MapObject useObj)
        {
            if (param[Flag.Motion])
            {
                useObj.SetActivateMotionFlow(useObj.effectFlow);
            }
            return Run(useObj, useObj);
        }

        public override bool UseOther(MapObject useObj)
        {
            if (param[Flag.Motion])
            {
                useObj.SetActivateMotionFlow(useObj.effectFlow);
            }
            return Run(useObj, GetTargetCharacter(useObj));
        }

        public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
        {
            return Run(rideObj, riddenObj);
        }

        public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
        {
            return Run(riddenObj, rideObj);
        }

        /// <summary>
        /// Both objects must be present, because StartSpawn reads attack values from the server and
        /// position and direction from the receiver.
        /// </summary>
        bool Run(MapObject serveObj, MapObject receiveObj)
        {
            if (receiveObj == null || serveObj == null)
            {
                return false;
            }

            // Only the player or a fellow can anchor a spawn; any other object returns false
            // before its action flow is touched.
            if (!receiveObj.IsPlayer && !receiveObj.info.state[MapObjectState.Flag.Fellow])
            {
                return false;
            }

            // Replaces the receiver's queued actions with a single wait job. StartSpawn pops it
            // after its loop, so the receiver waits until spawning ends.
            receiveObj.actionFlow.Clear();
            receiveObj.actionFlow.PushBack(Utility.JobWait);

            // Returns true as soon as the coroutine starts, before any object exists, so true does
            // not mean that a spawn succeeded.
            GameManager.CallStartCoroutine(StartSpawn(serveObj, receiveObj));

            return true;
        }

        /// <summary>
        /// Param slots are 0 map object id, 1 spawn count, 2 nonzero to tame, 3 effect Type for the
        /// attached buff, and 4 attack scaling rate.
        /// </summary>
        System.Collections.IEnumerator StartSpawn(MapObject serveObj, MapObject receiveObj)
        {
            int id = (int)param[0];
            int num = (int)param[1];
            bool tame = param[2] != 0;
            int type = (int)param[3];
            float affectRate = param[4];

            // The same state object, stamped with the current step, is passed to every
            // instantiation in the loop.
            MapObjectState state = new MapObjectState()
            {
                id = id,
                step = CommonObjects.Step
            };
            var mapObjParam = CommonObjects.mapObjectTable[state.id];
            // The prefab is loaded once before the loop and shared by every instance in this call.
            var req = AssetCache.LoadAssetAsync("prefabs", mapObjParam.resource, typeof(GameObject));
            yield return AssetCache.WaitRequest(req);

            // The cap and the power are computed once, so every instance in one call uses the same
            // values.
            int maxLevel = GetSummonMagicLevel();
            short power = 0;
            // power stays 0 when the affect type is neither Physical nor Mental. For example,
            // MentalAttack 7 at rate 0.5 gives ceil(3.5)=4.
            switch (GetAffectType())
            {
                case AffectType.Physical:
                    power += (short)Mathf.CeilToInt(serveObj.PoisonAttack * affectRate);
                    break;
                case AffectType.Mental:
                    power += (short)Mathf.CeilToInt(serveObj.MentalAttack * affectRate);
                    break;
            }
            // A spawn count of zero or less skips the loop, but the wait job is still popped
            // afterwards.
            for (int i = 0; i < num; ++i)
            {
                // Each spawn, including the first, waits half a second beforehand.
                yield return new WaitForSeconds(0.5f);       

                // The instance is placed on the receiver's tile, facing the receiver's eight-way
                // direction reduced to four.
                var obj = GameManager.Map.InstantiateMapObject(state, receiveObj.pos, MapDirection.Get8dirsTo4dirs(receiveObj.dir), req.GetAsset<GameObject>());
                // When the player refuses the new summon at this cap, the fresh instance is
                // destroyed and the loop stops, so later spawns in this call are skipped.
                if (!GameManager.Player.AddSummonObject(obj, maxLevel))
                {
                    CommonObjects.messageWindow.Push("これ以上召喚できない", serveObj, receiveObj);
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
                    CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss);
                    obj.Destroy();
                    break;
                }
                // When MoveRoundOrDestroy returns false, the loop also stops after the miss
                // feedback.
                if (GameManager.Map.MoveRoundOrDestroy(obj, receiveObj.dir, false, false))
                {
                    obj.ActivateAction(MapObjectController.Decide.Attack);
                    // Taming rewrites the flags so the instance becomes a saved, liftable fellow
                    // under the player. The enemy and NPC cases differ only in which role flag is
                    // cleared and in the enemy case also creating a name plate.
                    if (tame && obj.info.state[MapObjectState.Flag.Enemy])
                    {
                        var target = obj as CharacterObject;
                        target.controller = new FellowController(target, GameManager.Player);
                        target.ResetAction();
                        target.info.state.SetFlag(MapObjectState.Flag.Save, true);
                        target.info.state.SetFlag(MapObjectState.Flag.Fellow, true);
                        target.info.state.SetFlag(MapObjectState.Flag.NoLift, false);
                        target.info.state.SetFlag(MapObjectState.Flag.Enemy, false);
                        target.info.state.SetFlag(MapObjectState.Flag.Summon, true);
                        target.InitNamePlate();
                    }
                    else if (tame && obj.info.state[MapObjectState.Flag.NPC])
                    {
                        var target = obj as CharacterObject;
                        target.controller = new FellowController(target, GameManager.Player);
                        target.ResetAction();
                        target.info.state.SetFlag(MapObjectState.Flag.Save, true);
                        target.info.state.SetFlag(MapObjectState.Flag.Fellow, true);
                        target.info.state.SetFlag(MapObjectState.Flag.NoLift, false);
                        target.info.state.SetFlag(MapObjectState.Flag.NPC, false);
                        target.info.state.SetFlag(MapObjectState.Flag.Summon, true);
                    }
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
                    CommonObjects.particleManager.Play(obj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
                    // The buff is attached whether or not the instance was tamed. A non-character
                    // instance casts to null and PushBuff returns without doing anything.
                    PushBuff(serveObj, obj as CharacterObject, (Type)type, power);
                    CommonObjects.messageWindow.Push(obj.Name + "を召喚した", serveObj, receiveObj);
                    CommonObjects.Records.SummonNum++;
                }
                else
                {
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
                    CommonObjects.particleManager.Play(obj.pos.ToWorldPosition(), ParticleManager.Type.Miss);
                    CommonObjects.messageWindow.Push("召喚できない", serveObj, receiveObj);
                    break;
                }
            }
            // Runs after the loop finishes and also after either break, releasing the wait job
            // pushed by Run.
            receiveObj.actionFlow.PopFront();
        }

        /// <summary>
        /// Builds a new effect of the given Type with power as its first numeric value and the
        /// InitBuff and ArmorBuff flags, sharing this effect's item, skill and level, then applies
        /// it to the spawned character.
        /// </summary>
        void PushBuff(MapObject serveObj, CharacterObject receiveObj, Type type, short power)
        {
            if (receiveObj == null)
            {
                return;
            }

            var param = new Param(
                type,
                Flag.InitBuff | Flag.ArmorBuff,
                power, -1, 1, 0, 0
                );

            // A separate effect object is created, so this Summon instance is not pushed onto the
            // spawned character.
            var buff = Manager.Create(new EffectInfo()
            {
                param = param,
                itemParam = itemParam,
                skillParam = skillParam,
                level = level
            });
            // Passive is called with the summoner before the buff is pushed.
            buff.Passive(serveObj);
            receiveObj.buffs.PushBuff(null, buff);
            // Status is recalculated after the push so that the new buff is included, and then
            // status.Reset runs.
            receiveObj.StatusAjustment();
            receiveObj.status.Reset();
        }

        /// <summary>
        /// The comparator ranks SummonMagic effects ahead of other effects and, between two
        /// SummonMagic effects, the higher level first (y.level - x.level). The chosen effect's
        /// level becomes the cap given to AddSummonObject, or 0 when GetPassiveSkillEffect returns
        /// null.
        /// </summary>
        int GetSummonMagicLevel()
        {
            Base effect = GameManager.Player.GetPassiveSkillEffect(
                (Base x, Base y) =>
                {
                    bool ex = x.param.type == Type.SummonMagic;
                    bool ey = y.param.type == Type.SummonMagic;
                    if (ex && !ey)
                    {
                        return -1;
                    }
                    else if (!ex && ey)
                    {
                        return 1;
                    }
                    else if(ex && ey)
                    {
                        return y.level - x.level;
                    }
                    return -1;
                });
            return effect != null ? effect.level : 0;
        }
    }

    /// <summary>
    /// Clears the player's summons. The serving object plays no part, and the receiver only marks
    /// where the feedback plays.
    /// </summary>
    public class SummonMagic : Base
    {
        public SummonMagic(EffectInfo info) : base(info)
        {
        }

        public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
        {
            return Run(attackObj, attackObj);
        }

        public override bool AttackOther(MapObject attackObj, MapObject damageObj, float damage)
        {
            return Run(attackObj, damageObj);
        }

        public override bool DamageSelf(MapObject attackObj, MapObject damageObj, float damage)
        {
            return Run(attackObj, damageObj);
        }

        public override bool DamageOther(MapObject attackObj, MapObject damageObj, float damage)
        {
            return Run(damageObj, attackObj);
        }

        public override bool Thrown(MapObject throwObj, MapObject thrownObj)
        {
            return Run(throwObj, thrownObj);
        }

        public override bool ThrownHit(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage)
        {
            return Run(thrownObj, damageObj);
        }

        public override bool UseSelf(MapObject useObj)
        {
            if (param[Flag.Motion])
            {
                useObj.SetActivateMotionFlow(useObj.effectFlow);
            }
            return Run(useObj, useObj);
        }

        public override bool UseOther(MapObject useObj)
        {
            if (param[Flag.Motion])
            {
                useObj.SetActivateMotionFlow(useObj.effectFlow);
            }
            return Run(useObj, GetTargetCharacter(useObj));
        }

        public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
        {
            return Run(rideObj, riddenObj);
        }

        public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
        {
            return Run(riddenObj, rideObj);
        }

        /// <summary>
        /// There is no success roll: any non-null receiver gets the success feedback at its
        /// position, every summon object of the player is destroyed, and true is returned.
        /// </summary>
        bool Run(MapObject serveObj, MapObject receiveObj)
        {
            if (receiveObj == null)
            {
                return false;
            }

            CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
            CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
            GameManager.Player.DestroyAllSummonObjects();
            return true;
        }
    }

    /// <summary>
    /// Turns an enemy character into a fellow of the player, if the serving object is on the
    /// player's side and the table entry allows taming.
    /// </summary>
    public class Tame : Base
    {
        public Tame(EffectInfo info) : base(info)
        {
        }

        public override bool AttackSelf(MapObject attackObj, MapObject damageObj, float damage)
        {
            // The roles per hook match StatusDown, except in ThrownHit.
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
            // Unlike StatusDown and WeaponBuff, the thrower rather than the thrown object serves
            // here, so Run's player-or-fellow check looks at the thrower.
            return Run(throwObj, damageObj as CharacterObject);
        }

        public override bool UseSelf(MapObject useObj)
        {
            if (param[Flag.Motion])
            {
                // false is passed as the second argument here, as in WeaponBuff, while the other
                // classes use the one-argument form.
                useObj.SetActivateMotionFlow(useObj.effectFlow, false);
            }
            return Run(useObj, useObj as CharacterObject);
        }

        public override bool UseOther(MapObject useObj)
        {
            if (param[Flag.Motion])
            {
                useObj.SetActivateMotionFlow(useObj.effectFlow, false);
            }
            return Run(useObj, GetTargetCharacter(useObj));
        }

        public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
        {
            return Run(rideObj, riddenObj as CharacterObject);
        }

        public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
        {
            return Run(riddenObj, rideObj as CharacterObject);
        }

        bool Run(MapObject serveObj, CharacterObject receiveObj)
        {
            if (receiveObj == null || serveObj == null)
            {
                return false;
            }

            // Slot 1 is the member cap, slot 2 the success rate, and slot 3, when nonzero, turns
            // on the AddTameObject check and the Save flag. Slot 0 is not read.
            int maxMember = (int)param[1];
            float successRate = param[2];
            bool isLevelUp = param[3] == 0 ? false : true;

            // A failed roll returns false before the eligibility checks, so an untamable target
            // gets no message in that case.
            if (!Lottery(successRate))
            {
                return false;
            }

            // Only current enemies whose table entry has CanTame qualify. Others get a player
            // message and false, with no sound.
            if (!receiveObj.info.state[MapObjectState.Flag.Enemy] || !receiveObj.param[MapObjectTable.Flag.CanTame])
            {
                CommonObjects.messageWindow.PushPlayer(receiveObj.Name + "は手懐けられない");
            }
            else if (serveObj.IsPlayer || serveObj.info.state[MapObjectState.Flag.Fellow])
            {
                if (isLevelUp)
                {
                    // The cap passed to AddTameObject is maxMember unchanged when it is negative,
                    // and otherwise level plus maxMember. For example, level 2 with maxMember 1
                    // gives 3. A refusal returns before any flag changes.
                    if (!GameManager.Player.AddTameObject(receiveObj, maxMember < 0 ? maxMember : (level + maxMember)))
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
                        CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss);
                        CommonObjects.messageWindow.PushPlayer("これ以上手懐けられない");
                        return false;
                    }
                }
                // With slot 3 zero, the conversion runs without the AddTameObject call and without
                // the Save flag.
                receiveObj.controller = new FellowController(receiveObj, GameManager.Player);
                receiveObj.ResetAction();
                receiveObj.info.state.SetFlag(MapObjectState.Flag.Tame, true);
                if (isLevelUp)
                {
                    receiveObj.info.state.SetFlag(MapObjectState.Flag.Save, true);
                }
                receiveObj.info.state.SetFlag(MapObjectState.Flag.Fellow, true);
                receiveObj.info.state.SetFlag(MapObjectState.Flag.Enemy, false);
                receiveObj.info.state.SetFlag(MapObjectState.Flag.NoLift, false);
                receiveObj.info.state.SetFlag(MapObjectState.Flag.NoMove, false);
                receiveObj.info.state.SetFlag(MapObjectState.Flag.PlaneMove, false);
                receiveObj.InitNamePlate();
                // Status is recalculated after the flags change, so the new fellow state is in
                // place first.
                receiveObj.StatusAjustment();
                CommonObjects.messageWindow.Push(receiveObj.Name + "を手懐けた", serveObj, receiveObj);
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
                CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);
                CommonObjects.Records.TameNum++;
                return true;
            }
            else
            {
                CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
                CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Miss);
            }
            return false;
        }
    }

    /// <summary>
    /// Returns every fellow among the player's tame objects to the role in its table entry. The
    /// receiver only marks where the feedback plays.
    /// </summary>
    public class Feral : Base
    {
        public Feral(EffectInfo info) : base(info)
        {
        }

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
            return Run(throwObj, damageObj as CharacterObject);
        }

        public override bool UseSelf(MapObject useObj)
        {
            if (param[Flag.Motion])
            {
                useObj.SetActivateMotionFlow(useObj.effectFlow);
            }
            return Run(useObj, useObj as CharacterObject);
        }

        public override bool UseOther(MapObject useObj)
        {
            if (param[Flag.Motion])
            {
                useObj.SetActivateMotionFlow(useObj.effectFlow);
            }
            return Run(useObj, GetTargetCharacter(useObj));
        }

        public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
        {
            return Run(rideObj, riddenObj as CharacterObject);
        }

        public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
        {
            return Run(riddenObj, rideObj as CharacterObject);
        }

        bool Run(MapObject serveObj, CharacterObject receiveObj)
        {
            if (receiveObj == null)
            {
                return false;
            }

            // Only slot 2, the success rate, is read.
            float successRate = param[2];

            if (!Lottery(successRate))
            {
                return false;
            }

            // The success feedback plays once at the receiver before the loop, even if no object
            // changes.
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
            CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Succeed);

            // Each tame object is handled on its own. Non-fellows are skipped, and the table flags
            // in obj.param, not the runtime state, decide whether the object becomes an enemy or
            // an NPC.
            GameManager.Player.ForeachTameObjects((MapObject obj) =>
            {
                if (!obj.info.state[MapObjectState.Flag.Fellow])
                {
                    return;
                }
                var c = obj as CharacterObject;                
                if (obj.param[MapObjectTable.Flag.Enemy])
                {
                    obj.info.state.SetFlag(MapObjectState.Flag.Enemy, true);
                    obj.info.state.SetFlag(MapObjectState.Flag.Fellow, false);
                    obj.info.state.SetFlag(MapObjectState.Flag.Tame, false);
                    c.controller = new EnemyController(c, GameManager.Player);
                }
                else if (obj.param[MapObjectTable.Flag.NPC])
                {
                    obj.info.state.SetFlag(MapObjectState.Flag.NPC, true);
                    obj.info.state.SetFlag(MapObjectState.Flag.Fellow, false);
                    obj.info.state.SetFlag(MapObjectState.Flag.Tame, false);
                    c.controller = new NPCController(c, GameManager.Player);
                }
                else
                {
                    // An object whose table entry is neither Enemy nor NPC keeps its fellow state
                    // and gets no message.
                    return;
                }
                // NoLift is restored from the table's Lift flag, replacing the false value that
                // taming set.
                obj.info.state.SetFlag(MapObjectState.Flag.NoLift, !obj.param[MapObjectTable.Flag.Lift]);
                c.ResetAction();
                c.DestroyNamePlate();
                obj.StatusAjustment();
                CommonObjects.messageWindow.Push(obj.Name + "は野生にかえった");
            });            
            // Returns true after a passed roll, however many objects reverted.
            return true;
        }
    }

    /// <summary>
    /// Enchants a character's weapon. It pushes itself as a buff that raises attack stats, and it
    /// holds an inner effect that AttackOtherBuff forwards to.
    /// </summary>
    public class WeaponBuff : Base
    {
        public enum Type
        {
            Fire,
            Ice,
            Poison,
            Absorb,
        }

        readonly Type type;

        /// <summary>
        /// The inner effect built by Run for the chosen Type. It is null until Run succeeds or
        /// Deserialize restores it, and each new run replaces it.
        /// </summary>
        Base effect;

        public WeaponBuff(EffectInfo info, Type type) : base(info)
        {
            this.type = type;
        }

        /// <summary>
        /// For Absorb, the name depends on (int)param[3]: 0, 1 and 2 each give their own name, and
        /// any other value falls through to null.
        /// </summary>
        public override string BuffName()
        {
            switch (type)
            {
                case Type.Fire:
                    return "炎武器";
                case Type.Ice:
                    return "氷武器";
                case Type.Poison:
                    return "毒武器";
                case Type.Absorb:
                    switch ((int)param[3])
                    {
                        case 0:
                            return "吸血武器";
                        case 1:
                            return "吸気武器";
                        case 2:
                            return "吸精武器";
                    }
                    break;
            }
            return null;
        }

        public override void Serialize(RogueLive.Save.Buffs.Effect save)
        {
            base.Serialize(save);
            // The inner effect is saved together with this buff, so AttackOtherBuff still has a
            // target after loading.
            SerializeEffect(save, effect);
        }

        public override void Deserialize(string name, string json)
        {
            base.Deserialize(name, json);
            effect = DeserializeEffect(name, json);
        }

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
            if (param[Flag.Motion])
            {
                useObj.SetActivateMotionFlow(useObj.effectFlow, false);
            }
            return Run(useObj, useObj as CharacterObject);
        }

        public override bool UseOther(MapObject useObj)
        {
            if (param[Flag.Motion])
            {
                useObj.SetActivateMotionFlow(useObj.effectFlow, false);
            }
            return Run(useObj, GetTargetCharacter(useObj));
        }

        public override bool RiddenSelf(MapObject rideObj, MapObject riddenObj)
        {
            return Run(rideObj, riddenObj as CharacterObject);
        }

        public override bool RiddenOther(MapObject rideObj, MapObject riddenObj)
        {
            return Run(riddenObj, rideObj as CharacterObject);
        }

        /// <summary>
        /// Forwards to the inner effect's AttackOther hook, so that effect's own role mapping
        /// applies. Returns false when there is no inner effect.
        /// </summary>
        public override bool AttackOtherBuff(MapObject attackObj, MapObject damageObj, float damage)
        {
            if (effect != null)
            {
                return effect.AttackOther(attackObj, damageObj, damage);
            }
            return false;
        }

        /// <summary>
        /// value is param[0] plus a bonus read from the status being adjusted, not from a server.
        /// For example, param[0] 4, Physical, PoisonAttack 6 and rate 0.5 give 4 + 3 = 7; Fire then
        /// adds 7 to slash, sting, strike and heat attack.
        /// </summary>
        public override bool StatusAjustment(RogueLive.Status.ExtendStatus status)
        {
            var value = (short)param[0];
            var affectRate = param[4];
            switch (GetAffectType())
            {
                case AffectType.Physical:
                    // The bonus is read before any of the additions below, so the Poison case's
                    // PoisonAttack increase does not feed into this call.
                    value += (short)Mathf.CeilToInt(status[Status.ExtendParameters.PoisonAttack] * affectRate);
                    break;
                case AffectType.Mental:
                    value += (short)Mathf.CeilToInt(status[Status.ExtendParameters.MentalAttack] * affectRate);
                    break;
            }

            status[Status.ExtendParameters.SlashAttack] += value;
            status[Status.ExtendParameters.StingAttack] += value;
            status[Status.ExtendParameters.StrikeAttack] += value;
            switch (type)
            {
                case Type.Fire:
                    {
                        status[Status.ExtendParameters.HeatAttack] += value;
                        break;
                    }

                case Type.Ice:                
                    {
                        status[Status.ExtendParameters.ColdAttack] += value;
                        break;
                    }

                case Type.Poison:
                    {
                        status[Status.ExtendParameters.PoisonAttack] += value;
                        break;
                    }

                // Absorb reaches default and returns false, but the three weapon attacks above
                // have already been raised.
                default:
                    return false;
            }
            return true;
        }

        bool Run(MapObject serveObj, CharacterObject receiveObj)
        {
            if (receiveObj == null)
            {
                return false;
            }

            var value = param[0];
            var step = (int)param[1];
            var successRate = param[2];
            var resist = param[3];
            var affectRate = param[4];

            // A failed roll returns false before anything is pushed or created.
            if (!Lottery(successRate))
            {
                return false;
            }

            // This instance is the pushed buff, so the effect field assigned below is reached
            // through it afterwards.
            receiveObj.buffs.PushBuff(name, this, GetBuffStep(step));

            switch (type)
            {
                case Type.Fire:
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Fire);
                        CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Fire);
                        CommonObjects.messageWindow.Push(receiveObj.Name + "の武器に火がついた", receiveObj);
                        // Fire and Poison use the default degenerate damage and step along with
                        // this buff's resist value from slot 3. Fire's inner effect gets no
                        // explicit name.
                        var degenerateParam = new Param(
                            Effects.Type.Fire,
                            Flag.InitBuff | Flag.RecoveryDebuff,
                            ParamTable.DefaultDegenerateDamage,
                            ParamTable.DefaultDegenerateStep, 1,
                            resist, ParamTable.DegenerateAffectRate
                            );

                        effect = Effects.Manager.Create(new EffectInfo()
                        {
                            param = degenerateParam,
                            itemParam = itemParam,
                            skillParam = skillParam,
                            level = level
                        });
                        break;
                    }

                case Type.Ice:
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Ice);
                        CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Ice);
                        CommonObjects.messageWindow.Push(receiveObj.Name + "の武器が凍りついた", receiveObj);
                        // Ice builds a JamMove effect with a value of 0, the default jam step and
                        // the DefenseDebuff flag.
                        var hardoningParam = new Param(
                            RogueLive.Effects.Type.JamMove,
                            Flag.InitBuff | Flag.DefenseDebuff,
                            0,
                            ParamTable.DefaultJamStep, 1,
                            resist, ParamTable.DegenerateAffectRate
                            );

                        effect = Manager.Create(new EffectInfo()
                        {
                            name = "凍結",
                            param = hardoningParam,
                            itemParam = itemParam,
                            skillParam = skillParam,
                            level = level
                        });
                        break;
                    }

                case Type.Poison:
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Poison);
                        CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Poison);
                        CommonObjects.messageWindow.Push(receiveObj.Name + "の武器が毒で覆われた", receiveObj);
                        var degenerateParam = new Param(
                            Effects.Type.Poison,
                            Flag.InitBuff | Flag.RecoveryDebuff,
                            ParamTable.DefaultDegenerateDamage,
                            ParamTable.DefaultDegenerateStep, 1,
                            resist, ParamTable.DegenerateAffectRate
                            );

                        effect = Effects.Manager.Create(new EffectInfo()
                        {
                            name = "毒",
                            param = degenerateParam,
                            itemParam = itemParam,
                            skillParam = skillParam,
                            level = level
                        });
                        break;
                    }

                case Type.Absorb:
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Poison);
                        CommonObjects.particleManager.Play(receiveObj.pos.ToWorldPosition(), ParticleManager.Type.Poison);
                        CommonObjects.messageWindow.Push(receiveObj.Name + "の武器に吸血効果", receiveObj);
                        // Absorb reuses this buff's own numbers, param[0], param[3], param[2] and
                        // param[4], with no flags. param[3] therefore both picks the buff name and
                        // feeds the inner effect.
                        var absorbParam = new Param(
                            Effects.Type.Absorb,
                            0,
                            param[0], param[3],
                            param[2], 0, param[4]
                            );

                        effect = Effects.Manager.Create(new EffectInfo()
                        {
                            name = "吸血",
                            param = absorbParam,
                            itemParam = itemParam,
                            skillParam = skillParam,
                            level = level
                        });
                        break;
                    }
            }
            // Returns true for every type once the roll passes.
            return true;
        }
    }
}
