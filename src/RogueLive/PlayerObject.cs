/*
 * Extends the character with player-only behavior: equipment effects and status, item, bag and
 * craft actions, skill cooldowns with feedback messages, tamed and summoned companions, equipment
 * familiarity growth, and death handling. Init must run first, because it builds the effect array,
 * the equipment set, the action objects and the companion lists that the other methods use. Item,
 * bag and craft calls come in pairs: a Check and an Execute on the same action object. At the end
 * of each step the player pays stamina for tames and spirit for summons, and running out of spirit
 * kills the summons. Death blocks the main flow with a wait job and runs a coroutine that applies
 * losses, fades out and moves to camp before releasing the flow.
 */
using static Carving.JobFlow;
using RogueLive.Actions;
using RogueLive.Effects;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// プレイヤー
    /// </summary>
    public class PlayerObject : CharacterObject
    {
        /// <summary> 持ち物を使う行動 </summary>
        private UseItem useItemAction;
        /// <summary> 道具袋に移動する行動 </summary>
        private PutInBag putInBagAction;
        /// <summary> 道具袋から取り出す行動 </summary>
        private TakeOutBag takeOutBagAction;
        /// <summary> 合成する行動 </summary>
        private Craft craftAction;

        /// <summary> 装備武器 </summary>
        private GameObject weapon;

        /// <summary> テイムしているオブジェクト </summary>
        private List<MapObject> tames;
        /// <summary> 召喚しているオブジェクト </summary>
        private List<MapObject> summons;

        /// <summary>
        /// 装備アイテム群
        /// </summary>
        public Status.EquipItems equipItems { get; private set; }

        public override void Init()
        {
            base.Init();

            InitNamePlate();

            // エフェクトの初期化
            effects = new RogueLive.Effects.Base[Status.EquipPartsList.Length * ItemTable.effectMax];

            // EquipItems receives the effects array just created, sized as one block of
            // ItemTable.effectMax slots per equip part. So the array must exist first, and status
            // can be computed only after this.
            equipItems = new Status.EquipItems(effects);

            controller = new PlayerController(this);

            useItemAction = new UseItem(this);
            putInBagAction = new PutInBag(this);
            takeOutBagAction = new TakeOutBag(this);
            craftAction = new Craft(this);

            // 詳細ステータスの更新
            status.UpdateStatus(this, equipItems, buffs);
            // スキルエフェクトの更新
            ResetSkillEffect();

            // Companion lists start empty here. StepEndProcess reads them every step, so Init must
            // run before the first step ends.
            tames = new List<MapObject>();
            summons = new List<MapObject>();
        }

        /// <summary>
        /// ステータスの調整
        /// </summary>
        public override void StatusAjustment()
        {
            // 詳細ステータスの更新
            status.UpdateStatus(this, equipItems, buffs);
            // Refreshes the status window right after the recalculation so it shows the new
            // values.
            CommonObjects.statusWindow.UpdateStatus();
        }

        /// <summary>
        /// 処理終了の通知
        /// </summary>
        public override void StepEndProcess()
        {
            base.StepEndProcess();

            // Companion upkeep is charged after the base step handling: tames from stamina first,
            // then summons from spirit.
            UseTameStamina();
            UseSummonSpirit();
        }

        /// <summary>
        /// 死亡した処理
        /// </summary>
        /// <param name="attackedObj">攻撃したオブジェクト</param>
        /// <returns>まだ処理が必要ならtrue</returns>
        public override bool DeadEnd(MapObject attackedObj)
        {
            // Clearing motherFlow drops any queued jobs. The JobWait pushed next holds the flow
            // until MoveCamp pops it at its very end.
            motherFlow.Clear();
            motherFlow.PushBack(Utility.JobWait);
            CommonObjects.effectDisplay.RaycastTarget = true;
            GameManager.CallStartCoroutine(MoveCamp());

            // Returns true because death handling continues in the coroutine after this call
            // returns.
            return true;
        }

        /// <summary>
        /// 拠点に戻る
        /// </summary>
        /// <returns></returns>
        IEnumerator MoveCamp()
        {
            GameManager.FlushMessage();

            // Waits for all action, effect and sub-action flows and any character or item work to
            // finish, so losses are applied only after that work ends.
            while (actionFlow.Running() || effectFlow.Running() || subActionFlow.Running() || GameManager.CharactersItemsRunning())
            {
                yield return null;
            }

            CommonObjects.Records.DeadNum++;
            // Money, experience and items are lost at the death rates from ParamTable.
            Utility.LostProcess(ParamTable.DeadMoneyRate, ParamTable.DeadLostExpRate, ParamTable.DeadLostItemRate);
            yield return new WaitForSeconds(1.5f);
            CommonObjects.effectDisplay.FadeOut(0f);
            // The fade is polled every frame, and the camp move starts only once it is over.
            while (CommonObjects.effectDisplay.FadeRunning())
            {
                yield return null;
            }

            // バフ・状態異常を解除する
            buffs.Clear();
            // Buffs and status are reset before the move, so the player arrives at camp without
            // carried-over effects.
            status.Reset();

            // The destination camp is the one stored in the save data.
            yield return Utility.MoveCamp(CommonObjects.saveManager.saveData.campID);

            // Releases the JobWait pushed in DeadEnd, letting motherFlow proceed.
            motherFlow.PopFront();
        }

        /// <summary>
        /// 武器の装備
        /// </summary>
        /// <returns>Job</returns>
        public IEnumerator EquipWeapon()
        {
            // The equipped weapon's state is read from equipItems, so the new model always follows
            // the current equipment and not the instance being removed.
            MapObjectState state = equipItems[Status.EquipParts.Weapon];

            RemoveWeapon();

            MapObjectTable.Param param = CommonObjects.mapObjectTable[state.id];
            // Loading goes through AssetCache, so re-equipping the same weapon reuses the cached
            // request. A failed download stalls this coroutine inside WaitRequest.
            AssetBundles.AssetBundleLoadAssetOperation req = AssetCache.LoadAssetAsync("prefabs", param.resource, typeof(GameObject));
            yield return AssetCache.WaitRequest(req);


            weapon = GameObject.Instantiate(req.GetAsset<GameObject>());
            // Because worldPositionStays is true, the local values are adjusted to keep the world
            // transform. Rotation and position are overwritten right after, so only the adjusted
            // scale remains.
            weapon.transform.SetParent(gameObject.transform.Find(
                    "Avatar/Armature/body/chest/shoulder_R/upper_arm_R/forearm_R/hand_R"), true);
            Transform hand = weapon.transform.Find("Hand");
            weapon.transform.localEulerAngles = -hand.localEulerAngles;

            Matrix4x4 mat = new Matrix4x4();
            mat.SetTRS(Vector3.zero, weapon.transform.localRotation, weapon.transform.localScale);
            // The offset is the Hand child's local position, rotated and scaled like the weapon,
            // then negated, which puts the Hand point on the bone's origin. With no rotation, unit
            // scale and Hand at (0, 0.2, 0), the weapon sits at (0, -0.2, 0).
            weapon.transform.localPosition = mat * -hand.localPosition;

            // Layer 0 is Unity's Default layer.
            weapon.gameObject.layer = 0;
        }

        /// <summary>
        /// 武器を外す
        /// </summary>
        public void RemoveWeapon()
        {
            // The null check turns repeated calls into no-ops, so EquipWeapon can call this even
            // when no model exists.
            if (weapon != null)
            {
                GameObject.Destroy(weapon);
                weapon = null;
            }
        }

        /// <summary>
        /// ダメージ処理
        /// </summary>
        /// <param name="attackedObj">攻撃したオブジェクト</param>
        /// <param name="value">値</param>
        /// <param name="particle">パーティクルの種類</param>
        public override bool Damaged(MapObject attackedObj, float value, ParticleManager.Type particle)
        {
            // Movement stops and the records update before the base damage handling runs.
            StopMove();

            CommonObjects.Records.DamageNum++;
            CommonObjects.Records.ReceivedDamage += value;
            CommonObjects.Records.ReceivedMax = value;

            return base.Damaged(attackedObj, value, particle);
        }

        /// <summary>
        /// 道具袋内のアイテム使用可能かを判定する
        /// </summary>
        /// <param name="itemNode">アイテム</param>
        /// <param name="param">アイテムパラメータ</param>
        /// <returns>使用可能なら</returns>
        public bool CheckUseItem(ItemBag.Node itemNode, ItemTable.Param param)
        {
            return useItemAction.Check(itemNode, param);
        }

        /// <summary>
        /// アイテムの使用
        /// </summary>
        /// <returns>使用アクションを起こせればtrue</returns>
        public virtual bool UseItem()
        {
            // The item's parameters are captured before Execute, and the counters below use that
            // captured value.
            ItemTable.Param param = useItemAction.itemParam;
            bool result = useItemAction.Execute();
            // Only one counter rises per use, in the order Food, then Drug, then Tool.
            if (result)
            {
                // ミッション処理
                if (param[ItemTable.Flag.Food])
                {
                    CommonObjects.Records.UseFood++;
                }
                else if (param[ItemTable.Flag.Drug])
                {
                    CommonObjects.Records.UseDrug++;
                }
                else if (param[ItemTable.Flag.Tool])
                {
                    CommonObjects.Records.UseTool++;
                }
            }
            return result;
        }

        /// <summary>
        /// 道具袋に移動可能アイテムかを判定する
        /// </summary>
        /// <returns>移動可能ならtrue</returns>
        public bool CheckPutInBagItem()
        {
            // A passing put-in-bag check also cancels a pending one-time take-out on the take-out
            // action.
            if (putInBagAction.Check())
            {
                takeOutBagAction.CancelOnceTakeOut();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 道具袋に移動する
        /// </summary>
        /// <returns>実行可能ならtrue</returns>
        public bool PutInBagItem()
        {
            return putInBagAction.Execute();
        }

        /// <summary>
        /// 投げる処理
        /// </summary>
        /// <returns>投げる行動を起こせればtrue</returns>
        public override bool Throw()
        {
            // After a successful throw, a one-time take-out from the bag is attempted. Its result
            // is ignored, and the throw still returns true.
            if (base.Throw())
            {
                // 道具袋からのアイテム取り出し
                if (takeOutBagAction.OnceExecute())
                { }

                return true;
            }
            return false;
        }

        /// <summary>
        /// 道具袋内のアイテムを手に持つ
        /// </summary>
        /// <param name="itemNode">アイテム</param>
        /// <param name="liftAll">全部もつならtrue</param>
        /// <returns>行動可能ならtrue</returns>
        public bool CheckLiftFromBag(ItemBag.Node itemNode, bool liftAll)
        {
            return takeOutBagAction.Check(itemNode, liftAll);
        }

        /// <summary>
        /// アイテムを手に持つ
        /// </summary>
        /// <returns>持てればtrue</returns>
        public bool LiftFromBag()
        {
            return takeOutBagAction.Execute();
        }

        /// <summary>
        /// スキルを発動するかを判定する
        /// </summary>
        /// <param name="state">スキルの状態</param>
        /// <param name="param">使用スキルのパラメータ</param>
        /// <param name="skillName">スキル名</param>
        /// <returns>発動可能な場合はtrue</returns>
        public override bool CheckUseSkill(SkillState state, SkillTable.Param param, string skillName)
        {
            // Cooldown is counted in steps from useStep. With coolTime 5 and useStep 10, step 12
            // is blocked and the message reports 5 - 12 + 10 = 3 steps left.
            if (CommonObjects.Step - state.useStep < param.coolTime)
            {
                CommonObjects.messageWindow.PushPlayer(param.name + "は" + (param.coolTime - CommonObjects.Step + state.useStep) + "ステップのクールダウンが必要");
                return false;
            }

            // When the base check fails, each unmet condition below posts its own message, so
            // several can appear for one attempt; false is returned either way.
            if (base.CheckUseSkill(state, param, skillName))
                return true;

            if (liftUpObject != null)
            {
                CommonObjects.messageWindow.PushPlayer("もちあげている時は使えない");
            }
            // For these messages, life equal to needLife counts as too little, while stamina or
            // spirit equal to the cost does not trigger a message.
            if (param.needLife > 0 && Life <= param.needLife)
            {
                CommonObjects.messageWindow.PushPlayer("ライフが足りない");
            }
            if (param.needStamina > 0 && Stamina < param.needStamina)
            {
                CommonObjects.messageWindow.PushPlayer("スタミナが足りない");
            }
            if (param.needSpirit > 0 && Spirit < param.needSpirit)
            {
                CommonObjects.messageWindow.PushPlayer("スピリットが足りない");
            }

            return false;
        }

        /// <summary>
        /// スキルの発動
        /// </summary>
        /// <returns>発動可能ならtrue</returns>
        public override bool UseSkill()
        {
            if (base.UseSkill())
            {
                CommonObjects.Records.UseSkill++;

                // useStep is set one past the current step, so a skill used at step 9 with
                // coolTime 5 is blocked until step 15.
                useSkillAction.skillState.useStep = CommonObjects.Step + 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 合成出来るかを判定する
        /// </summary>
        /// <param name="param">レシピのパラメータ</param>
        /// <param name="craftNum">生成数</param>
        /// <returns>作成可能ならtrue</returns>
        public bool CheckCraft(RecipeTable.Param param, int craftNum)
        {
            return craftAction.Check(param, craftNum);
        }

        /// <summary>
        /// 合成処理
        /// </summary>
        /// <returns>合成可能ならtrue</returns>
        public bool Craft()
        {
            return craftAction.Execute();

        }

        /// <summary>
        /// スキルのレベルを取得する
        /// </summary>
        /// <param name="id">スキルID</param>
        public override int GetSkillLevel(int id)
        {
            // Returns the level of the first skill in skillBag that is both set and has this ID,
            // or 0 when none matches, so unset skills count as level 0.
            for (int i = 0, max = CommonObjects.skillBag.Count; i < max; ++i)
            {
                SkillState state = CommonObjects.skillBag[i];
                if (state.set && state.id == id)
                {
                    return state.level;
                }
            }
            return 0;
        }

        /// <summary>
        /// スキルのエフェクトを再取得する
        /// </summary>
        public void ResetSkillEffect()
        {
            // The list is rebuilt from scratch on every call, so skills unset since the last call
            // drop out.
            skillEffects.Clear();
            for (int i = 0, max = CommonObjects.skillBag.Count; i < max; ++i)
            {
                SkillState state = CommonObjects.skillBag[i];
                if (state.set)
                {
                    SkillTable.Param param = CommonObjects.skillTable[state.id];
                    if (param[SkillTable.Flag.Passive])
                    {
                        for (int j = 0; j < SkillTable.effectMax; ++j)
                        {
                            // Each effect slot of a passive skill is tried. Null results, and
                            // effects whose Passive call returns false, are left out.
                            Effects.Base effect = Effects.Manager.Create(new EffectInfo() { name = param.name, param = param.GetEffect(j), skillParam = param, level = state.level });
                            if (effect != null && effect.Passive(this))
                            {
                                skillEffects.Add(effect);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// テイムオブジェクトの追加
        /// </summary>
        /// <param name="obj">追加するオブジェクト</param>
        /// <param name="levelMax">制限レベル（負の値で上限無し）</param>
        /// <returns>上限を超えた場合はfalse</returns>
        public bool AddTameObject(MapObject obj, int levelMax)
        {
            // A negative limit skips the check entirely.
            if (levelMax >= 0)
            {
                // The load is each level times TameLevelRate, rounded up, summed with the
                // newcomer's. Rate 0.5 and levels 7, 3 and 6 give 4 + 2 + 3 = 9, which a limit of
                // 8 rejects.
                int sum = Mathf.CeilToInt(obj.Level * ParamTable.TameLevelRate);
                for (int i = 0, max = tames.Count; i < max; ++i)
                {
                    sum += Mathf.CeilToInt(tames[i].Level * ParamTable.TameLevelRate);
                }
                if (sum > levelMax)
                {
                    return false;
                }
            }
            // There is no check for an object already in the list, so the same one can be added
            // twice.
            tames.Add(obj);

            return true;
        }
        /// <summary>
        /// テイムオブジェクトの削除
        /// </summary>
        /// <param name="obj">削除するオブジェクト</param>
        public void RemoveTameObject(MapObject obj)
        {
            // Removes only the first matching entry and does nothing if the object is absent.
            tames.Remove(obj);
        }

        public void ForeachTameObjects(System.Action<MapObject> action)
        {
            // Walks backwards and removes each object right after its action. Removals never shift
            // entries still to visit, and the list ends empty.
            for (int i = tames.Count - 1; i >= 0; --i)
            {
                MapObject obj = tames[i];
                action(obj);
                RemoveTameObject(obj);
            }
        }

        /// <summary>
        /// テイムオブジェクトのスタミナ消費
        /// </summary>
        private void UseTameStamina()
        {
            float consume = 0f;
            for (int i = 0, max = tames.Count; i < max; ++i)
            {
                // Each tame costs its level times TameStaminaRate, but never less than
                // TameStaminaMin. An empty list costs nothing.
                consume += Mathf.Max(tames[i].Level * ParamTable.TameStaminaRate, ParamTable.TameStaminaMin);
            }
            Stamina -= consume;
        }

        /// <summary>
        /// 召喚オブジェクトの追加
        /// </summary>
        /// <param name="obj">追加するオブジェクト</param>
        /// <param name="levelMax">制限レベル（負の値で上限無し）</param>
        /// <returns>上限を超えた場合はfalse</returns>
        public bool AddSummonObject(MapObject obj, int levelMax)
        {
            if (levelMax >= 0)
            {
                // Uses the same rounded-up load rule as tames, with SummonLevelRate.
                int sum = Mathf.CeilToInt(obj.Level * ParamTable.SummonLevelRate);
                for (int i = 0, max = summons.Count; i < max; ++i)
                {
                    sum += Mathf.CeilToInt(summons[i].Level * ParamTable.SummonLevelRate);
                }
                if (sum > levelMax)
                {
                    return false;
                }
            }
            summons.Add(obj);

            return true;
        }
        /// <summary>
        /// 召喚オブジェクトの削除
        /// </summary>
        /// <param name="obj">削除するオブジェクト</param>
        public void RemoveSummonObject(MapObject obj)
        {
            summons.Remove(obj);
        }

        /// <summary>
        /// 召喚オブジェクトをすべて削除する
        /// </summary>
        public void DestroyAllSummonObjects()
        {
            // Walks from the end, so if Dead removes the entry from summons, the entries still to
            // visit keep their indices.
            for (int i = summons.Count - 1; i >= 0; --i)
            {
                MapObject obj = summons[i];
                // Life is zeroed before Dead is called with no attacker.
                obj.Life = 0f;
                obj.Dead(null);
            }
        }

        /// <summary>
        /// 召喚オブジェクトのスピリット消費
        /// </summary>
        private void UseSummonSpirit()
        {
            float consume = 0f;
            for (int i = 0, max = summons.Count; i < max; ++i)
            {
                // Each summon costs its level times SummonSpiritRate, but never less than
                // SummonSpiritMin.
                consume += Mathf.Max(summons[i].Level * ParamTable.SummonSpiritRate, ParamTable.SummonSpiritMin);
            }
            Spirit -= consume;

            // Once spirit is zero or below after paying, each summon in the list gets life 0 and a
            // Dead call, as in DestroyAllSummonObjects.
            if (Spirit <= 0f)
            {
                for (int i = 0, max = summons.Count; i < max; ++i)
                {
                    MapObject obj = summons[i];
                    obj.Life = 0f;
                    obj.Dead(null);
                }
            }
        }

        /// <summary>
        /// 愛用強化
        /// </summary>
        /// <param name="level">攻撃した敵のレベル</param>
        /// <param name="parts">強化対象</param>
        private void AddPower(int level, Status.EquipParts parts)
        {
            MapObjectState state = equipItems[parts];
            // Empty or invalid slots gain nothing.
            if (!state.Valid())
            {
                return;
            }
            ItemTable.Param itemParam = CommonObjects.itemTable[state.id];
            // Only equipment items with stack 0 gain familiarity.
            if (!itemParam[ItemTable.Flag.Equip] || itemParam.stack != 0)
            {
                return;
            }
            MapObjectTable.Param mapObjectParam = CommonObjects.mapObjectTable[state.id];
            float delta = 0f;

            // The gain is the enemy level times a delta over the item's table level. Head and Body
            // use the weapon delta, accessories their own, and other parts gain 0. Enemy level 12,
            // delta 2 and item level 6 give 4.
            switch (parts)
            {
                case Status.EquipParts.Weapon:
                    delta = level * ParamTable.PowerWeaponDelta / mapObjectParam.level;
                    break;
                case Status.EquipParts.Head:
                case Status.EquipParts.Body:
                    delta = level * ParamTable.PowerWeaponDelta / mapObjectParam.level;
                    break;
                case Status.EquipParts.Accessory1:
                case Status.EquipParts.Accessory2:
                    delta = level * ParamTable.PowerAccessoryDelta / mapObjectParam.level;
                    break;
            }
            // Nothing changes once power has reached PowerMax; below it, the gain is capped at
            // PowerMax.
            if (state.power < ParamTable.PowerMax)
            {
                EquipTable.Param equipParam = CommonObjects.equipTable[state.id];
                state.power = Mathf.Min(state.power + delta, ParamTable.PowerMax);
                // Reaching the cap plays a sound, posts a message and counts once in the records,
                // because later calls skip this block.
                if (state.power >= ParamTable.PowerMax)
                {
                    CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
                    CommonObjects.messageWindow.PushPlayer("" + CommonObjects.mapObjectTable[state.id].Name + "の愛用度が最大になった");
                    ++CommonObjects.Records.PowerNum;
                }
                // The updated power is written back to equipItems for this part.
                equipItems.SetPower(parts, state.power);
            }
        }

        /// <summary>
        /// 武器の愛用強化
        /// </summary>
        /// <param name="level">攻撃した敵のレベル</param>
        public void AddWeaponPower(int level)
        {
            AddPower(level, Status.EquipParts.Weapon);
        }

        /// <summary>
        /// 防具の愛用強化
        /// </summary>
        /// <param name="level">攻撃した敵のレベル</param>
        public void AddArmorPower(int level)
        {
            // Head and Body each run their own checks and gain independently.
            AddPower(level, Status.EquipParts.Head);
            AddPower(level, Status.EquipParts.Body);
        }

        /// <summary>
        /// 装飾品強化
        /// </summary>
        /// <param name="level">攻撃した敵のレベル</param>
        public void AddAccessoryPower(int level)
        {
            // The two accessory slots each run their own checks and gain independently.
            AddPower(level, Status.EquipParts.Accessory1);
            AddPower(level, Status.EquipParts.Accessory2);
        }

        /// <summary>
        /// ダメージ効果を発生させる効果の発動
        /// </summary>
        /// <param name="attackObj">攻撃したオブジェクト</param>
        /// <param name="damageObj">ダメージを受けたオブジェクト</param>
        /// <param name="damage">値</param>
        public override bool ActivateDamageEffect(MapObject attackObj, MapObject damageObj, float damage)
        {
            // A player with no life left triggers no damage effects.
            if (Life <= 0f)
                return false;

            return base.ActivateDamageEffect(attackObj, damageObj, damage);
        }
    }
}
