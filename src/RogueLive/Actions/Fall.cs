/*
 * Drops a map object to the landing position found below it. Execute moves it on the map at once,
 * computes any fall damage from the height, and queues JobFall, which animates the world position
 * at a fixed speed. On landing, positive damage is applied through obj.Damaged before Ride is
 * called; otherwise Ride is called directly.
 */
using UnityEngine;

namespace RogueLive.Actions
{
    public class Fall
    {
        private readonly MapObject obj;
        private Vector3 goalPos;
        private float damage;

        public Fall(MapObject obj)
        {
            this.obj = obj;
        }

        public bool Execute(bool damaged)
        {
            // Carried and destroyed objects do not fall. Execute also returns false when no
            // landing position exists or it equals the current position.
            if (obj.underObject != null || obj.Destroyed)
                return false;

            MapNodeBox box = obj.GetForwardBox();
            MapPosition landingPos = GameManager.Map.GetLandingPosition(obj, obj.pos, box);

            if (landingPos.InValid() || landingPos == obj.pos)
                return false;

            // With damaged false the object still lands, but no damage is computed.
            if (damaged)
                damage = GetFallDamage(landingPos.y);
            else
                damage = 0f;

            // The map position is updated before the animation starts, so the landing spot is
            // occupied from the start of the fall.
            GameManager.Map.MoveMapObject(obj, obj.pos, landingPos, box, box);
            obj.SetPosLiftObject();

            goalPos = landingPos.ToWorldPosition();

            obj.actionFlow.Clear();
            obj.actionFlow.PushBack(JobFall);

            return true;
        }

        private float GetFallDamage(int landingY)
        {
            // gap is the drop beyond what the object can step down without harm: falling from y 10
            // to y 4 with moveDown 2 gives a gap of 4.
            int gap = obj.pos.y - landingY - obj.status.moveDown;

            //間のダメージを緩和
            int numer = 0;
            // Ranks passive Landing effects ahead of others and the highest level first, so the
            // chosen effect gives the largest reduction.
            var comp = new System.Comparison<Effects.Base>((x, y) =>
            {
                var p1 = x.param.type == Effects.Type.Landing && x.param[Effects.Flag.Passive];
                var p2 = y.param.type == Effects.Type.Landing && y.param[Effects.Flag.Passive];

                //要求効果のみ
                if (p1 == true && p2 == false)
                    return -1;
                if (p1 == false && p2 == true)
                    return +1;

                //ふたつとも、要求効果
                if (p1 && p2)
                    return (y as Effects.Landing).GetLevel() - (x as Effects.Landing).GetLevel();

                return -1;
            });

            var landing = obj.GetEffect(comp) as Effects.Landing;
            if (landing != null)
                numer = Mathf.Max(numer, landing.GetLevel());

            // Characters also check passive skills and buffs for any Landing effect, and the
            // highest level found across all sources is used.
            if (obj.IsCharacter)
            {
                var comp2 = new System.Comparison<Effects.Base>((x, y) =>
                {
                    var p1 = x.param.type == Effects.Type.Landing;
                    var p2 = y.param.type == Effects.Type.Landing;

                    //要求効果のみ
                    if (p1 == true && p2 == false)
                        return -1;
                    if (p1 == false && p2 == true)
                        return +1;

                    //ふたつとも、要求効果
                    if (p1 && p2)
                        return (y as Effects.Landing).GetLevel() - (x as Effects.Landing).GetLevel();

                    return -1;
                });

                var character = obj as CharacterObject;

                landing = character.GetPassiveSkillEffect(comp2) as Effects.Landing;
                if (landing != null)
                    numer = Mathf.Max(numer, landing.GetLevel());

                landing = character.buffs.GetEffect(comp2) as Effects.Landing;
                if (landing != null)
                    numer = Mathf.Max(numer, landing.GetLevel());
            }

            // Continuing the example, a Landing level of 1 leaves 3. This is clamped to the range
            // 0 to FallDamageGapMax, and the damage is 3 times FallDamageRate.
            gap -= numer;
            gap = Mathf.Clamp(gap, 0, ParamTable.FallDamageGapMax);

            return gap * ParamTable.FallDamageRate;
        }

        private bool JobFall()
        {
            // Moves at 5 units per second toward the goal, carrying any lifted object along.
            obj.gameObject.transform.position = Vector3.MoveTowards(obj.gameObject.transform.position, goalPos, fallSpeed * Time.deltaTime);
            obj.MoveLiftObject();

            //移動完了
            if (obj.gameObject.transform.position == goalPos)
            {
                // JobDamage is appended after whatever obj.Damaged queued, so Ride runs only once
                // those jobs end.
                if (damage > 0)
                {
                    obj.Damaged(null, damage, ParticleManager.Type.Hit);
                    obj.actionFlow.PushBack(JobDamage);
                    damage = 0f;
                }
                else
                {
                    obj.actionFlow.Clear();
                    obj.Ride();
                }

                if (obj.IsPlayer)
                {
                    GameManager.Map.ForEachMapObjects((x) => x.SetDrawDistance());   //モンスターを画面表示
                }
            }

            return true;
        }

        private bool JobDamage()
        {
            // Clears the flow and calls Ride once the damage jobs are done.
            obj.actionFlow.Clear();
            obj.Ride();
            return true;
        }

        private static readonly float fallSpeed = 5f;
    }
}
