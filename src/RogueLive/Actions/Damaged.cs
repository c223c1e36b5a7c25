/*
 * Drives a map object's reaction to being hit or missed by queuing timed jobs on its actionFlow.
 * Execute sets up a hit in this order: wait for the attacker's attack motion, apply the damage,
 * shake the object, wait until the attacker's flows finish, then run the death check. Avoid queues
 * the same wait followed by a sideways dodge arc. Both entry points share the lerp and attackedObj
 * fields and clear the flow before queuing, so a new call resets whatever sequence was running.
 */
using UnityEngine;

namespace RogueLive.Actions
{
    public class Damaged
    {
        private readonly MapObject obj;
        private float lerp;

        private float damage;
        private MapObject attackedObj;
        /// <summary>
        /// True from Execute until JobDamage has applied the damage. If a second hit arrives in
        /// between, Execute applies the pending damage first so it is not lost when damage is
        /// overwritten.
        /// </summary>
        private bool running;
        private ParticleManager.Type particle;

        public Damaged(MapObject obj)
        {
            this.obj = obj;
        }

        public bool Execute(MapObject attackedObj, float damage, ParticleManager.Type particle)
        {
            this.particle = particle;

            obj.ActivateAction(MapObjectController.Decide.Attack);

            // Returns before anything is queued, but after the object has already been switched to
            // the attack decision.
            if (obj.info.state[MapObjectState.Flag.NoDamage])
                return false;

            if (running)
                Damage();

            running = true;

            this.damage = damage;
            this.attackedObj = attackedObj;
            lerp = 0f;

            obj.actionFlow.Clear();

            obj.actionFlow.PushBack(JobWaitAttackMotion);
            obj.actionFlow.PushBack(JobDamage);
            obj.actionFlow.PushBack(JobUpdateDamaged);
            obj.actionFlow.PushBack(JobWaitAttack);
            obj.actionFlow.PushBack(JobDead);

            return true;
        }

        private void Damage()
        {
            // Life takes the unrounded amount, while the shown and reported number is rounded up:
            // 2.3 damage removes 2.3 Life and shows 3.
            obj.Life -= damage;
            int d = Mathf.CeilToInt(damage);
            CommonObjects.effectDisplay.Damage(d, obj, EffectDisplay.DamageType.Normal);
            CommonObjects.particleManager.Play(obj.pos.ToWorldPosition(), particle);

            if (obj.IsPlayer)
            {
                // Armor power grows by the attacker's level, or by 1 when the damage has no
                // attacker, as with a fall.
                int preLevel = attackedObj != null ? attackedObj.Level : 1;
                (obj as PlayerObject).AddArmorPower(preLevel);
            }

            // Messages are pushed only when Utility.DamageFilter returns false for this object,
            // and the text names the attacker when there is one.
            if (!Utility.DamageFilter(obj))
            {
                if (attackedObj != null)
                {
                    string text = attackedObj.Name + "は" + obj.Name + "に" + d + "のダメージ";
                    CommonObjects.messageWindow.Push(text, obj, attackedObj);
                }
                else
                {
                    string text = obj.Name + "は" + d + "のダメージ";
                    CommonObjects.messageWindow.Push(text, obj);
                }
            }
        }

        private bool JobWaitAttackMotion()
        {
            // Keeps the flow waiting while the attacker still plays its attack motion; with no
            // attacker it ends at once.
            return attackedObj != null && attackedObj.RunningAttackMotion();
        }

        private bool JobDamage()
        {
            Damage();
            running = false;
            return false;
        }

        private bool JobUpdateDamaged()
        {
            // At 4 per second lerp reaches 1 after 0.25 s. During that time the object jitters by
            // up to 0.1 on x and z each frame, then snaps back to its map position.
            lerp = Mathf.MoveTowards(lerp, 1f, 4f * Time.deltaTime);
            var pos = obj.pos.ToWorldPosition();
            pos.x += Random.Range(-0.1f, 0.1f);
            pos.z += Random.Range(-0.1f, 0.1f);
            obj.gameObject.transform.position = pos;

            if (lerp >= 1f)
            {
                obj.gameObject.transform.position = obj.pos.ToWorldPosition();
                return false;
            }

            return true;
        }

        private bool JobWaitAttack()
        {
            // Waits until the attacker's action, effect and sub-action flows have all stopped,
            // then reports the end of the hit with the same damage.
            if (!RunningAttackObj())
            {
                obj.DamagedEnd(attackedObj, damage);
                return false;
            }

            return true;
        }

        private bool JobDead()
        {
            // Clears the per-hit state so the next Execute or Avoid starts fresh; the return value
            // comes from obj.Dead.
            bool ret = obj.Dead(attackedObj);
            attackedObj = null;
            lerp = 0f;
            damage = 0f;

            return ret;
        }

        private bool RunningAttackObj()
        {
            if (attackedObj == null)
                return false;

            return attackedObj.actionFlow.Running() || attackedObj.effectFlow.Running() || attackedObj.subActionFlow.Running();
        }

        public void Avoid(MapObject attackedObj)
        {
            // When the attacker is the player, AvoidedNum is counted; otherwise, when the dodger
            // is the player, AvoidNum is counted.
            if (attackedObj != null && attackedObj.IsPlayer)
                CommonObjects.Records.AvoidedNum++;
            else if (obj.IsPlayer)
                CommonObjects.Records.AvoidNum++;

            if (obj.IsPlayer)
            {
                obj.StopMove();
                (obj as PlayerObject).AddAccessoryPower(attackedObj != null ? attackedObj.Level : 1);
            }

            obj.ActivateAction(MapObjectController.Decide.Attack);
            lerp = 0f;
            this.attackedObj = attackedObj;

            obj.actionFlow.Clear();
            obj.actionFlow.PushBack(JobWaitAttackMotion);
            obj.actionFlow.PushBack(JobAvoid);
        }

        private bool JobAvoid()
        {
            // lerp runs from 0 to 180 degrees at 900 per second, so the dodge lasts 0.2 s, and
            // sin(lerp) moves the object out to 0.5 and back.
            lerp = Mathf.MoveTowards(lerp, 180f, 900f * Time.deltaTime);

            var v2 = obj.info.rotateTransform.right;

            // With an attacker, the offset is the object-to-attacker vector on the x-z plane
            // turned 90 degrees: an attacker one step along +x gives (0, 0, -1). Without an
            // attacker, the object's own right axis is used.
            if (attackedObj != null)
            {
                //攻撃対象を軸に回避
                v2 = new Vector3(attackedObj.pos.z - obj.pos.z, 0f, obj.pos.x - attackedObj.pos.x);
                v2.Normalize();
            }

            var pos = obj.pos.ToWorldPosition() + Mathf.Sin(lerp * Mathf.Deg2Rad) * 0.5f * v2;
            obj.gameObject.transform.position = pos;
            // Any object being carried moves along with the dodge.
            obj.MoveLiftObject();

            if (lerp >= 180f)
            {
                string text = obj.Name + "は攻撃をかわした";
                CommonObjects.messageWindow.Push(text, obj);

                lerp = 0f;
                attackedObj = null;
                return false;
            }

            return true;
        }
    }
}
