/*
 * Holds the state and behaviour of one object on the map. Init loads the object's table entry,
 * status, flags, event component and item effects, after gameObject and info are assigned. Update
 * advances the object's five job flows each frame. StepEndProcess runs once per step and handles
 * regeneration, carrying, end-of-step effects and events, death, and draw distance. The
 * Activate*Effect methods walk the item effect array in order and chain each effect to the one
 * before it. GetDamageCollectionRate combines the strongest reduce and increase effects from
 * items, buffs and passive skills.
 */
using UnityEngine;
using System.Collections.Generic;
using Carving;
using Events = RogueLive.Events;
using Status = RogueLive.Status;
using Actions = RogueLive.Actions;
using Effects = RogueLive.Effects;

namespace RogueLive{
  public class MapObject{
    /// <summary>
    /// Grid position on the map. Ride, events, lifting and draw distance all read it, and
    /// SetPosLiftObject writes it for held objects.
    /// </summary>
    public MapPosition pos;

    /// <summary>
    /// Five independent job queues. Update advances them in declaration order and Running reports
    /// whether any of them still has work.
    /// </summary>
    public readonly JobFlow actionFlow;
    public readonly JobFlow subActionFlow;
    public readonly JobFlow effectFlow;
    public readonly JobFlow motherFlow;
    public readonly JobFlow reserveFlow;

    /// <summary>
    /// Cached by Init from every child renderer. SetDrawDistance switches all of them on or off
    /// together.
    /// </summary>
    private Renderer[] renderer;
    /// <summary>
    /// Filled by InitBox only for Type.Other boxes, holding the turned boxes in east, south, west
    /// order. GetTurnBox indexes it with 0, 1 and 2, so InitBox must run before any turn query on
    /// such objects.
    /// </summary>
    private MapNodeBox[] otherBoxes;

    public MapDirection.Type dir { get; set; }

    public MapObjectInfo info { get; set; }

    public GameObject gameObject { get; set; }

    /// <summary>
    /// liftUpObject is the object currently held above this one, and underObject is the holder seen
    /// from the held side. StepEndProcess clears both links when it drops a held character.
    /// </summary>
    public MapObject liftUpObject { get; set; }
    public MapObject underObject  { get; set; }
    public Status.ExtendStatus status { get; protected set; }

    public MapObjectTable.Param param { get; private set; }

    public Events.EventInfo eventInfo { get; private set; }

    protected Actions.Damaged damagedAction { get; set; }

    protected Actions.Turn turnAction { get; set; }

    protected Actions.Lifted liftedAction { get; set; }

    protected Actions.Thrown thrownAction { get; set; }

    protected Actions.Dead deadAction { get; set; }

    protected Effects.Base[] effects { get; set; }

    public bool IsPlayer{
      get{
        return param[MapObjectTable.Flag.Player];
      }
    }

    public bool IsCharacter{
      get{
        return info.type == MapNode.Type.Character;
      }
    }

    public bool IsPassItem{
      get{
        return info.type == MapNode.Type.PassItem;
      }
    }

    public bool IsNotPassItem{
      get{
        return info.type == MapNode.Type.NotPassItem;
      }
    }

    public int ID{
      get{
        return info.state.id;
      }
    }

    public int Step{
      get{
        return info.state.step;
      }
      set{
        info.state.step = value;
      }
    }

    public MapNodeBox Box{
      get{
        return info.box;
      }
    }

    public float Angle{
      get{
        // Square boxes rotate through info.rotateTransform rather than the root transform. The
        // setter mirrors this choice so reads and writes hit the same transform.
        if( Box.IsSquare() ){
          return info.rotateTransform.eulerAngles.y;
        }

        return gameObject.transform.eulerAngles.y;
      }
      set{
        if( Box.IsSquare() ){
          var ea = info.rotateTransform.eulerAngles;
          ea.y = value;
          info.rotateTransform.eulerAngles = ea;
        }else{
          var ea = gameObject.transform.eulerAngles;
          ea.y = value;
          gameObject.transform.eulerAngles = ea;
        }
      }
    }

    public float Life{
      get{
        return status.life.Now;
      }
      set{
        status.life.Now = value;
      }
    }

    public float Stamina{
      get{
        return status.stamina.Now;
      }
      set{
        status.stamina.Now = value;
      }
    }

    public float Spirit{
      get{
        return status.spirit.Now;
      }
      set{
        status.spirit.Now = value;
      }
    }

    public float Resistance{
      get{
        return status.resistance.Now;
      }
      set{
        status.resistance.Now = value;
      }
    }

    public float MentalDefence{
      get{
        return status.mentalDefence.Now;
      }
      set{
        status.mentalDefence.Now = value;
      }
    }

    public short PoisonAttack{
      get{
        return status[Status.ExtendParameters.PoisonAttack];
      }
    }

    public short MentalAttack{
      get{
        return status[Status.ExtendParameters.MentalAttack];
      }
    }

    public short Intellect{
      get{
        return status[Status.ExtendParameters.Intellect];
      }
    }

    public string Name{
      get{
        return param.Name;
      }
    }

    public int Level{
      get{
        // The player's level comes from save data, not the table, so changes to param.level do not
        // affect the player.
        return IsPlayer ? CommonObjects.saveManager.saveData.player.Level : param.level;
      }
    }

    public bool Activated{
      get{
        return info.state[MapObjectState.Flag.Activated];
      }
      set{
        info.state.SetFlag(MapObjectState.Flag.Activated, value);
      }
    }

    public bool Destroyed{
      get{
        return info.state[MapObjectState.Flag.Destroyed];
      }
      private set{
        info.state.SetFlag(MapObjectState.Flag.Destroyed, value);
      }
    }

    /// <summary>
    /// Only the job flows are created here. Init reads gameObject and info, so both must be
    /// assigned before Init is called.
    /// </summary>
    public MapObject(){
      actionFlow = new JobFlow(7);
      subActionFlow = new JobFlow(4);
      effectFlow = new JobFlow(5);
      motherFlow = new JobFlow(4);
      reserveFlow = new JobFlow(1);
    }

    public virtual void Init(){
      // The renderer cache is collected before anything else, so SetDrawDistance can work even if
      // later steps return early or leave things null.
      renderer = gameObject.GetComponentsInChildren<Renderer>();

      // param must come before status and InitFlag, because both read table flags from it.
      param = CommonObjects.mapObjectTable[ID];
      status = new Status.ExtendStatus(this, param);

      InitFlag();

      eventInfo = gameObject.GetComponent<Events.EventInfo>();
      if( eventInfo != null ){
        eventInfo.Init(this);
      }

      // An item table entry means the object carries effects. The array always has
      // ItemTable.effectMax slots, and every loop over it skips null slots.
      var itemParam = CommonObjects.itemTable[ID];
      if( itemParam != null ){
        effects = new Effects.Base[ItemTable.effectMax];

        var l = effects.Length;
        for( var i = 0; i < l; i++ ){
          effects[i] = Effects.Manager.Create(new Effects.EffectInfo{ param = itemParam.GetEffect(i), itemParam = itemParam });
        }
      }

      // Saved state is applied after setup: hidden objects start inactive, and tamed or summoned
      // ones are registered with the player again.
      if( info.state[MapObjectState.Flag.Hide] ){
        gameObject.SetActive(false);
      }
      if( info.state[MapObjectState.Flag.Tame] ){
        GameManager.Player.AddTameObject(this, -1);
      }
      if( info.state[MapObjectState.Flag.Summon] ){
        GameManager.Player.AddSummonObject(this, -1);
      }
    }

    public void InitBox(){
      Box.Init();
      // Only Type.Other boxes need the three precomputed turned boxes. Any other type answers
      // GetTurnBox with Box itself.
      if( Box.type == MapNodeBox.Type.Other ){
        otherBoxes = new MapNodeBox[]{ Box.GetTurnBox(MapDirection.Type.East), Box.GetTurnBox(MapDirection.Type.South), Box.GetTurnBox(MapDirection.Type.West) };
      }
    }

    public override string ToString(){
      // param and status are null-checked, so this is usable before Init has finished.
      return gameObject.name + "," + ( param != null ? Name : string.Empty ) + "," + ID + "," + pos + "," + dir + ( status != null ? status.ToString() : string.Empty );
    }

    public Events.EventInfo InitEvent(){
      // Any existing EventInfo is destroyed before a fresh component is added, so the object never
      // carries two.
      if( eventInfo != null ){
        Object.Destroy(eventInfo);
      }

      eventInfo = gameObject.AddComponent<Events.EventInfo>();
      return eventInfo;
    }

    public virtual void Update(){
      actionFlow.Update();
      subActionFlow.Update();
      effectFlow.Update();
      motherFlow.Update();
      reserveFlow.Update();
    }

    public bool Running(){
      return actionFlow.Running() || subActionFlow.Running() || effectFlow.Running() || motherFlow.Running() || reserveFlow.Running();
    }

    public MapNodeBox GetForwardBox(){
      return GetTurnBox(dir);
    }

    /// <summary>
    /// For a Type.Other box, the requested direction is first converted by Box.GetTurnDir, and
    /// North maps to the unrotated Box. The method ends with null when that conversion yields none
    /// of the four listed directions.
    /// </summary>
    public MapNodeBox GetTurnBox(MapDirection.Type dir){
      if( Box.type != MapNodeBox.Type.Other ){
        return Box;
      }

      switch( Box.GetTurnDir(dir) ){
        case MapDirection.Type.North:
          return Box;
        case MapDirection.Type.East:
          return otherBoxes[0];
        case MapDirection.Type.South:
          return otherBoxes[1];
        case MapDirection.Type.West:
          return otherBoxes[2];
      }

      return null;
    }

    /// <summary>
    /// A negative value counts as a break unless the table sets ForceResist. Otherwise the value is
    /// subtracted, and reaching zero refills to Max and returns true. Example: resistance 3 with
    /// value 5 gives -2, so it resets to Max and returns true. Value 2 leaves 1 and returns false.
    /// </summary>
    public bool ZeroResistance(float value){
      if( value < 0.0f ){
        return !param[MapObjectTable.Flag.ForceResist];
      }

      Resistance -= value;
      if( Resistance <= 0.0f ){
        Resistance = status.resistance.Max;
        return true;
      }

      return false;
    }

    /// <summary>
    /// Same rule as ZeroResistance, applied to the mental defence gauge and using the same
    /// ForceResist flag for negative values.
    /// </summary>
    public bool ZeroMentalDefence(float value){
      if( value < 0.0f ){
        return !param[MapObjectTable.Flag.ForceResist];
      }

      MentalDefence -= value;
      if( MentalDefence <= 0.0f ){
        MentalDefence = status.mentalDefence.Max;
        return true;
      }

      return false;
    }

    public virtual void StatusAjustment(){
      ActivatePassiveEffect();
    }

    public virtual void StepEndProcess(){
      // Regeneration only happens for living, undestroyed objects. Carrying a character replaces
      // stamina recovery with a per-step carry cost.
      if( Life > 0.0f && !Destroyed ){
        Life += status.lifeRecover;

        if( liftUpObject != null && liftUpObject.IsCharacter ){
          Stamina -= ParamTable.CarryStamina;
          // When stamina runs out, the held character is placed on a nearby standable node. If no
          // valid node is found, the object stays held and the drop is retried on the next step,
          // because stamina is still at or below zero.
          if( Stamina <= 0.0f ){
            var box = liftUpObject.GetForwardBox();
            var pos = GameManager.Map.GetStandNodeRound(liftUpObject, liftUpObject.pos, box, 5, liftUpObject.dir, 4, 4, true);
            if( !pos.InValid() ){
              // The map node, world position, lift animation and both lift links are all updated,
              // so the holder and the held object stop referring to each other.
              GameManager.Map.SetMapObjectToNode(liftUpObject, pos, box);
              liftUpObject.gameObject.transform.position = pos.ToWorldPosition();
              (this as CharacterObject).BoolAnimation("Lift", false);
              liftUpObject.underObject = null;
              liftUpObject = null;

              if( IsPlayer ){
                CommonObjects.messageWindow.PushPlayer("もうもてない");
              }
            }
          }
        }else{
          Stamina += status.staminaRecover;
        }

        Spirit += status.spiritRecover;
      }

      // End-of-step effects run after regeneration, and StatusAjustment then reapplies passive
      // effects to the updated status.
      if( Life > 0.0f && !Destroyed ){
        ActivateStepEndEffect();
        StatusAjustment();
      }

      // Object events for StepEnd fire only once the object has been activated by a non-None
      // decision in ActivateAction.
      if( Life > 0.0f && !Destroyed && Activated ){
        ActivateObjectEvent(Events.ActivateFlag.StepEnd, this);
      }

      // Any path that brought life to zero during the step, including effects run above, ends in
      // the dead action here.
      if( Life <= 0.0f && !Destroyed ){
        deadAction.Execute(null);
      }

      SetDrawDistance();

      // Clearing Damaged at the end of every step limits ActivateDamageEffect's attacker guard to
      // damage taken within the current step.
      info.state.SetFlag(MapObjectState.Flag.Damaged, false);
    }

    public void SetDrawDistance(){
      // The player and objects flagged Hide or NoDistance keep their current renderer state. Every
      // other object is hidden once its distance to the player reaches the configured
      // drawDistance.
      if( !IsPlayer && !info.state[MapObjectState.Flag.Hide] && !info.state[MapObjectState.Flag.NoDistance] && renderer != null ){
        var dist = pos.GetDistance(GameManager.Player.pos);
        var enable = dist < CommonObjects.saveManager.commonData.settings.drawDistance;

        var l = renderer.Length;
        for( var i = 0; i < l; i++ ){
          renderer[i].enabled = enable;
        }

        if( IsCharacter ){
          (this as CharacterObject).SetDrawDistanceNamePlate(enable);
        }
      }
    }

    public bool CheckTurn(MapDirection.Type dir){
      return turnAction.Check(dir);
    }

    public bool Turn(){
      return turnAction.Execute();
    }

    public bool RunningTurn(){
      return turnAction.Running();
    }

    public void StartRotate(MapDirection.Type dir){
      turnAction.StartRotate(dir);
    }

    public bool IsTurn(){
      return turnAction.IsTurn();
    }

    /// <summary>
    /// The damage itself is delegated to the damaged action. DamagedEnd is the follow-up that
    /// applies effects and fires events.
    /// </summary>
    public virtual bool Damaged(MapObject attackedObj, float damage, ParticleManager.Type particle){
      return damagedAction.Execute(attackedObj, damage, particle);
    }

    public void DamagedEnd(MapObject attackedObj, float damage){
      // When a damage effect fires, both sides recompute passive status, and the Damaged flag is
      // set for the rest of the step.
      if( ActivateDamageEffect(attackedObj, this, damage) ){
        StatusAjustment();
        if( attackedObj != null ){
          attackedObj.StatusAjustment();
        }

        info.state.SetFlag(MapObjectState.Flag.Damaged, true);
      }

      if( Life > 0.0f ){
        // With no attacker, the object itself becomes the event trigger.
        ActivateObjectEvent(Events.ActivateFlag.Damage, attackedObj ?? this);
      }
    }

    public bool Dead(MapObject attackedObj = null){
      return deadAction.Execute(attackedObj);
    }

    /// <summary>
    /// Dead effects always run first. An already destroyed object then reports true without being
    /// destroyed twice, and an object whose life is still above zero reports false.
    /// </summary>
    public virtual bool DeadEnd(MapObject attackedObj){
      if( ActivateDeadEffect(attackedObj, this) ){
        if( attackedObj != null ){
          attackedObj.StatusAjustment();
        }
      }

      if( Destroyed ){
        return true;
      }

      if( Life <= 0.0f ){
        DestroyProcess();

        // Destroyed takes the dead action's result, so a false result leaves the object able to go
        // through DeadEnd again.
        Destroyed = deadAction.Destroy();
        return Destroyed;
      }

      return false;
    }

    public void DestroyAndRemoveMap(){
      DestroyProcess();

      // Unlike DeadEnd, life is forced to zero, so no life check is needed before destroying.
      Life = 0.0f;
      Destroyed = deadAction.Destroy();
    }

    /// <summary>
    /// Deactivates the GameObject and marks it destroyed directly, without going through the dead
    /// action.
    /// </summary>
    public void Destroy(){
      DestroyProcess();

      Life = 0.0f;
      gameObject.SetActive(false);
      Destroyed = true;
    }

    private void DestroyProcess(){
      // A tamed object is removed from the player's list only when it is also flagged Save.
      // Summoned objects are always removed.
      if( info.state[MapObjectState.Flag.Tame] && info.state[MapObjectState.Flag.Save] ){
        GameManager.Player.RemoveTameObject(this);
      }

      if( info.state[MapObjectState.Flag.Summon] ){
        GameManager.Player.RemoveSummonObject(this);
      }

      // Leaving the current space fires GoOut events for the node the object occupied.
      ActivateSpaceEvent(Events.ActivateFlag.GoOut);
    }

    public void Avoid(MapObject attackedObj){
      damagedAction.Avoid(attackedObj);
    }

    public virtual void StopMove(){
    }

    public bool SlideMove(MapDirection.Type dir, int distance){
      return turnAction.SlideMove(dir, distance);
    }

    public bool CheckThrown(MapObject throwObj, MapPosition pos){
      return thrownAction.Check(throwObj, pos);
    }

    public bool Thrown(MapObject throwObj, MapPosition pos){
      return thrownAction.Execute(throwObj, pos);
    }

    public MapObject ThrownBy{
      get{
        return thrownAction.throwObj;
      }
    }

    public void Drop(MapObject throwObj, MapObject hitObj){
      // A dropped object first lands with Ride, so objects beneath it get their ridden effects
      // before its own thrown effects run.
      Ride();

      if( ActivateThrownEffect(throwObj, this) ){
        StatusAjustment();
        if( hitObj != null ){
          hitObj.StatusAjustment();
        }
      }
    }

    public bool Lifted(MapObject obj, int distance){
      return liftedAction.Execute(obj, distance);
    }

    public bool LiftedFromBag(CharacterObject obj){
      return liftedAction.ExecuteFromBag(obj);
    }

    public void MoveLiftObject(){
      if( liftUpObject != null ){
        var position = gameObject.transform.position;
        // The held object is placed half this object's box height above its position. The call
        // then recurses, so a whole stack of held objects follows the bottom one.
        position.y += Box.YLength / 2.0f;
        liftUpObject.gameObject.transform.position = position;
        liftUpObject.MoveLiftObject();
      }
    }

    public void SetPosLiftObject(){
      if( liftUpObject != null ){
        // The map position of the held object is one full box height above. Like MoveLiftObject,
        // this recurses up the stack.
        liftUpObject.pos = pos.GetMovedPos(0, Box.YLength, 0);
        liftUpObject.SetPosLiftObject();
      }
    }

    public virtual bool RunningAttackMotion(){
      return false;
    }

    /// <summary>
    /// Shared buffer for Ride, which collects objects that span several nodes once each. It is
    /// emptied after every use.
    /// </summary>
    private static readonly List<MapObject> objs = new List<MapObject>(9);

    // 上に乗られた
    public void Ridden(MapObject obj){
      // Hidden objects react only to the player riding them. ActivateAction with None then reveals
      // them without marking them Activated.
      if( !obj.IsPlayer && info.state[MapObjectState.Flag.Hide] ){ // プレイヤー以外は乗られない
        return;
      }

      ActivateAction(MapObjectController.Decide.None);
      if( ActivateRiddenEffect(obj, this) ){
        StatusAjustment();
        obj.StatusAjustment();
      }
    }

    // 上に乗る
    public void Ride(){
      // A single-node box checks the pass item in its own node and the object one level below.
      if( Box.type != MapNodeBox.Type.Other ){
        var node = GameManager.Map.GetMapNodeRange(pos);

        if( node != null && node.passItem != null && node.passItem != this ){
          node.passItem.Ridden(this);
        }

        node = GameManager.Map.GetMapNodeRange(pos.GetDown());
        if( node != null && node.obj != null && node.obj != this ){
          node.obj.Ridden(this);
        }
      }else{
        // A Type.Other box scans every cell of its current turned footprint, from -MinusZ up to
        // PlusZ - 1 and from -MinusX up to PlusX - 1. The Contains checks keep a multi-cell object
        // from being ridden twice.
        var box = GetForwardBox();

        for( var z = -box.MinusZ; z < box.PlusZ; z++ ){
          for( var x = -box.MinusX; x < box.PlusX; x++ ){
            var p = pos.GetMovedPos(x, 0, z);

            var node = GameManager.Map.GetMapNodeRange(p);
            if( node != null && node.passItem != null && node.passItem != this && !objs.Contains(node.passItem) ){
              objs.Add(node.passItem);
            }

            node = GameManager.Map.GetMapNodeRange(p.GetDown());
            if( node != null && node.obj != null && node.obj != this && !objs.Contains(node.obj) ){
              objs.Add(node.obj);
            }
          }
        }

        var l = objs.Count;
        for( var i = 0; i < l; i++ ){
          objs[i].Ridden(this);
        }

        objs.Clear();
      }

      // Entering the new space fires Into events after all ridden effects.
      ActivateSpaceEvent(Events.ActivateFlag.Into);
    }

    // イベント
    public MapObjectController.Decide ActivateSpaceEvent(Events.ActivateFlag flag){
      // The local info here is the event node at pos and shadows the info property. A node's
      // referenceEvent, when set, replaces the node's own event list.
      var info = GameManager.Event.GetNode(pos);
      if( info != null ){
        var eve = info.referenceEvent ?? info;
        var l = eve.Count;
        for( var i = 0; i < l; i++ ){
          var param = eve[i];
          if( param.enable && param.Activated(this, flag) ){
            var decide = GameManager.Event.StartEvent(param, this, flag);
            // The first event whose start returns a decision other than None ends the scan, and
            // that decision is returned. Later events on the node do not run.
            if( decide != MapObjectController.Decide.None ){
              return decide;
            }
          }
        }
      }

      return MapObjectController.Decide.None;
    }

    public MapObjectController.Decide ActivateObjectEvent(Events.ActivateFlag flag, MapObject triggerObj){
      if( this.eventInfo != null ){
        var eve = eventInfo.referenceEvent ?? eventInfo;
        var l = eve.Count;
        for( var i = 0; i < l; i++ ){
          var param = eve[i];
          // Activation conditions and the started event both see triggerObj, not this object, as
          // the actor.
          if( param.enable && param.Activated(triggerObj, flag) ){
            var decide = GameManager.Event.StartEvent(param, triggerObj, flag);
            if( decide != MapObjectController.Decide.None ){
              return decide;
            }
          }
        }
      }

      return MapObjectController.Decide.None;
    }

    private void InitFlag(){
      Activated = false;
      Destroyed = false;

      // ダメージの無効
      if( param[MapObjectTable.Flag.NoDamage] ){
        info.state.SetFlag(MapObjectState.Flag.NoDamage, true);
      }

      // もちあげ
      if( !param[MapObjectTable.Flag.Lift] ){
        info.state.SetFlag(MapObjectState.Flag.NoLift, true);
      }

      // フラグ
      if( info.state[MapObjectState.Flag.Fellow] ){
        info.state.SetFlag(MapObjectState.Flag.NoLift, false);
      }else{
        info.state.SetFlag(MapObjectState.Flag.Fellow, param[MapObjectTable.Flag.Fellow]);
        info.state.SetFlag(MapObjectState.Flag.NPC, param[MapObjectTable.Flag.NPC]);
        info.state.SetFlag(MapObjectState.Flag.Enemy, param[MapObjectTable.Flag.Enemy]);
      }
    }

    // 攻撃のエフェクト
    public virtual bool ActivateAttackEffect(MapObject attackObj, MapObject damageObj, float damage){
      if( effects == null ){
        return false;
      }

      var ret = false;
      var chain = false;
      var l = effects.Length;
      for( var i = 0; i < l; i++ ){
        var effect = effects[i];
        if( effect != null ){
          // chain tells each effect whether the previous non-null effect fired. It is reset at
          // once, so only the immediately preceding effect counts, never earlier ones.
          effect.chain = chain;
          chain = false;

          // Self and other variants are checked separately, and either can fire. UpdateStatus
          // effects recompute passive status straight away so later effects see the new values.
          if( effect.param[Effects.Flag.Attack] && effect.AttackSelf(attackObj, damageObj, damage) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }

          if( effect.param[Effects.Flag.AttackOther] && effect.AttackOther(attackObj, damageObj, damage) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }
        }
      }

      return ret;
    }

    // ダメージのエフェクト
    public virtual bool ActivateDamageEffect(MapObject attackObj, MapObject damageObj, float damage){
      if( effects == null ){
        return false;
      }

      var ret = false;
      var chain = false;
      var l = effects.Length;
      for( var i = 0; i < l; i++ ){
        var effect = effects[i];
        if( effect != null ){
          effect.chain = chain;
          chain = false;

          // Damage effects are skipped when the attacker was itself damaged earlier this step,
          // unless the effect has ForceActivate. Without an attacker there is no skip.
          if( effect.param[Effects.Flag.Damage] && !( attackObj != null && attackObj.info.state[MapObjectState.Flag.Damaged] && !effect.param[Effects.Flag.ForceActivate]) && effect.DamageSelf(attackObj, damageObj, damage) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }

          if( effect.param[Effects.Flag.DamageOther] && !( attackObj != null && attackObj.info.state[MapObjectState.Flag.Damaged] && !effect.param[Effects.Flag.ForceActivate]) && effect.DamageOther(attackObj, damageObj, damage) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }
        }
      }

      return ret;
    }

    // 死亡のエフェクト
    public virtual bool ActivateDeadEffect(MapObject attackObj, MapObject damageObj){
      if( effects == null ){
        return false;
      }

      var ret = false;
      var chain = false;
      var l = effects.Length;
      for( var i = 0; i < l; i++ ){
        var effect = effects[i];
        if( effect != null ){
          effect.chain = chain;
          chain = false;

          if( effect.param[Effects.Flag.Dead] && effect.DeadSelf(attackObj, damageObj) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }

          if( effect.param[Effects.Flag.DeadOther] && effect.DeadOther(attackObj, damageObj) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }
        }
      }

      return ret;
    }

    // 投てきのエフェクト
    public virtual bool ActivateThrownEffect(MapObject throwObj, MapObject thrownObj){
      if( effects == null ){
        return false;
      }

      var ret = false;
      var chain = false;
      var l = effects.Length;
      for( var i = 0; i < l; i++ ){
        var effect = effects[i];
        if( effect != null ){
          effect.chain = chain;
          chain = false;

          if( effect.param[Effects.Flag.Thrown] && effect.Thrown(throwObj, thrownObj) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }
        }
      }

      return ret;
    }

    // 投てき当たりのエフェクト
    public virtual bool ActivateThrownHitEffect(MapObject throwObj, MapObject thrownObj, MapObject damageObj, float damage){
      if( effects == null ){
        return false;
      }

      var ret = false;
      var chain = false;
      var l = effects.Length;
      for( var i = 0; i < l; i++ ){
        var effect = effects[i];
        if( effect != null ){
          effect.chain = chain;
          chain = false;

          if( effect.param[Effects.Flag.ThrownHit] && effect.ThrownHit(throwObj, thrownObj, damageObj, damage) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }
        }
      }

      return ret;
    }

    // 使うアイテムのエフェクト
    public virtual bool ActivateUseEffect(MapObject useObj){
      if( effects == null ){
        return false;
      }

      var ret = false;
      var chain = false;
      var l = effects.Length;
      for( var i = 0; i < l; i++ ){
        var effect = effects[i];
        if( effect != null ){
          effect.chain = chain;
          chain = false;

          if( effect.param[Effects.Flag.Use] && effect.UseSelf(useObj) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }

          if( effect.param[Effects.Flag.UseOther] && effect.UseOther(useObj) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }
        }
      }

      return ret;
    }

    // 乗られたときのエフェクト
    public virtual bool ActivateRiddenEffect(MapObject rideObj, MapObject riddenObj){
      if( effects == null ){
        return false;
      }

      var ret = false;
      var chain = false;
      var l = effects.Length;
      for( var i = 0; i < l; i++ ){
        var effect = effects[i];
        if( effect != null ){
          effect.chain = chain;
          chain = false;

          if( effect.param[Effects.Flag.Ridden] && effect.RiddenSelf(rideObj, riddenObj) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }

          if( effect.param[Effects.Flag.RiddenOther] && effect.RiddenOther(rideObj, riddenObj) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }
        }
      }

      return ret;
    }

    // 回避のエフェクト
    public virtual bool ActivateAvoidEffect(MapObject attackObj, MapObject damageObj){
      if( effects == null ){
        return false;
      }

      var ret = false;
      var chain = false;
      var l = effects.Length;
      for( var i = 0; i < l; i++ ){
        var effect = effects[i];
        if( effect != null ){
          effect.chain = chain;
          chain = false;

          // Unlike the other passes, no flag gates the avoid hook. Every non-null effect's Avoid
          // is called.
          if( effect.Avoid(attackObj, damageObj) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }
        }
      }

      return ret;
    }

    // 1ステップ終了時のエフェクト
    public virtual bool ActivateStepEndEffect(){
      if( effects == null ){
        return false;
      }

      var ret = false;
      var chain = false;
      var l = effects.Length;
      for( var i = 0; i < l; i++ ){
        var effect = effects[i];
        if( effect != null ){
          effect.chain = chain;
          chain = false;

          if( effect.param[Effects.Flag.StepEnd] && effect.StepEndProcess(this) ){
            if( effect.param[Effects.Flag.UpdateStatus] ){
              StatusAjustment();
            }

            ret = true;
            chain = true;
          }
        }
      }

      return ret;
    }

    // 恒常的に発動するエフェクト
    public virtual bool ActivatePassiveEffect(){
      if( effects == null ){
        return false;
      }

      var ret = false;
      var chain = false;
      var l = effects.Length;
      for( var i = 0; i < l; i++ ){
        var effect = effects[i];
        if( effect != null ){
          effect.chain = chain;
          chain = false;

          // Passive effects adjust the status directly. This pass does not call StatusAjustment,
          // since StatusAjustment is what runs this pass.
          if( effect.param[Effects.Flag.Passive] && effect.StatusAjustment(status) ){
            ret = true;
            chain = true;
          }
        }
      }

      return ret;
    }

    public void SetActivateMotionFlow(JobFlow flow, bool effect = true){
      if( effect ){
        CommonObjects.soundManager.PlaySE(SoundManager.SE.Use);
        CommonObjects.particleManager.Play(pos.ToWorldPosition(), ParticleManager.Type.Use);
      }

      // The flow is cleared first, so any jobs already queued are dropped before the start and
      // update jobs from turnAction are queued.
      flow.Clear();
      flow.PushBack(new JobFlow.Job(turnAction.JobStartActivateMotion));
      flow.PushBack(new JobFlow.Job(turnAction.JobUpdateActivateMotion));
    }

    public MapObjectTable.Flag GetAttackFlag(){
      var flag = param.flag;

      if( IsCharacter ){
        if( IsPlayer ){
          // For the player, an equipped weapon's table flags replace the object's own flags. Buff
          // flags are then OR'ed in for every character.
          var it = (this as PlayerObject).equipItems[Status.EquipParts.Weapon];
          if( it.Valid() ){
            flag = CommonObjects.mapObjectTable[it.id].flag;
          }
        }

        flag |= (this as CharacterObject).buffs.GetAttackFlag();
      }

      return flag;
    }

    public float GetDamageCollectionRate(Effects.Type reduceType, Effects.Type increaseType){
      var rr = GetReduceRate(reduceType);
      var ir = GetIncreaseRate(increaseType);
      // Example: a reduce rate of 0.3 and an increase rate of 0.1 give 0.8. A reduce rate of 1.5
      // with no increase gives -0.5, which is clamped to 0.
      return Mathf.Max(1.0f - rr + ir, 0.0f);
    }

    private float GetReduceRate(Effects.Type reduce){
      var rate = 0.0f;

      // The comparator orders matching passive effects before non-matching ones and sorts matching
      // effects by falling rate. With GetEffect this picks the item's strongest passive effect of
      // the type. Example: rates 0.2 and 0.5 give 0.5.
      var f = GetEffect(delegate(Effects.Base x, Effects.Base y){
        var xc = x.param.type == reduce && x.param[Effects.Flag.Passive];
        var yc = y.param.type == reduce && y.param[Effects.Flag.Passive];

        if( xc && !yc ){
          return -1;
        }else if( !xc && yc ){
          return 1;
        }else if( xc && yc ){
          var comp = (y as Effects.Redece).ReduceRate() - (x as Effects.Redece).ReduceRate();
          return comp > 0 ? 1 : comp < 0 ? -1 : 0;
        }

        return -1;
      }) as Effects.Redece;

      if( f != null ){
        rate = Mathf.Max(rate, f.ReduceRate());
      }

      if( IsCharacter ){
        // Buffs and passive skills use the same order but do not require the Passive flag. The
        // final rate is the highest found across items, buffs and skills.
        System.Comparison<Effects.Base> sort = delegate(Effects.Base x, Effects.Base y){
          var xc = x.param.type == reduce;
          var yc = y.param.type == reduce;

          if( xc && !yc ){
            return -1;
          }else if( !xc && yc ){
            return 1;
          }else if( xc && yc ){
            var comp = (y as Effects.Redece).ReduceRate() - (x as Effects.Redece).ReduceRate();
            return comp > 0 ? 1 : comp < 0 ? -1 : 0;
          }

          return -1;
        };

        f = (this as CharacterObject).buffs.GetEffect(sort) as Effects.Redece;
        if( f != null ){
          rate = Mathf.Max(rate, f.ReduceRate());
        }

        f = (this as CharacterObject).GetPassiveSkillEffect(sort) as Effects.Redece;
        if( f != null ){
          rate = Mathf.Max(rate, f.ReduceRate());
        }
      }

      return rate;
    }

    private float GetIncreaseRate(Effects.Type increase){
      var rate = 0.0f;

      // Mirrors the reduce search for increase effects, ranking matching passive item effects by
      // IncreaseRate.
      var f = GetEffect(delegate(Effects.Base x, Effects.Base y){
        var xc = x.param.type == increase && x.param[Effects.Flag.Passive];
        var yc = y.param.type == increase && y.param[Effects.Flag.Passive];

        if( xc && !yc ){
          return -1;
        }else if( !xc && yc ){
          return 1;
        }else if( xc && yc ){
          var comp = (y as Effects.Increase).IncreaseRate() - (x as Effects.Increase).IncreaseRate();
          return comp > 0 ? 1 : comp < 0 ? -1 : 0;
        }

        return -1;
      }) as Effects.Increase;

      if( f != null ){
        rate = Mathf.Max(rate, f.IncreaseRate());
      }

      if( IsCharacter ){
        // Same ranking for buffs and passive skills, without the Passive requirement.
        System.Comparison<Effects.Base> sort = delegate(Effects.Base x, Effects.Base y){
          var xc = x.param.type == increase;
          var yc = y.param.type == increase;

          if( xc && !yc ){
            return -1;
          }else if( !xc && yc ){
            return 1;
          }else if( xc && yc ){
            var comp = (y as Effects.Increase).IncreaseRate() - (x as Effects.Increase).IncreaseRate();
            return comp > 0 ? 1 : comp < 0 ? -1 : 0;
          }

          return -1;
        };

        f = (this as CharacterObject).buffs.GetEffect(sort) as Effects.Increase;
        if( f != null ){
          rate = Mathf.Max(rate, f.IncreaseRate());
        }

        f = (this as CharacterObject).GetPassiveSkillEffect(sort) as Effects.Increase;
        if( f != null ){
          rate = Mathf.Max(rate, f.IncreaseRate());
        }
      }

      return rate;
    }

    public virtual void ActivateAction(MapObjectController.Decide decide){
      // Any real decision marks the object Activated, and a hidden object is revealed either way.
      if( decide != MapObjectController.Decide.None ){
        Activated = true;
      }

      if( info.state[MapObjectState.Flag.Hide] ){
        info.state.SetFlag(MapObjectState.Flag.Hide, false);
        gameObject.SetActive(true);
      }
    }

    public bool CheckEffect(System.Predicate<Effects.Param> pred){
      if( effects == null ){
        return false;
      }

      var l = effects.Length;
      for( var i = 0; i < l; i++ ){
        var effect = effects[i];
        // Returns true as soon as one non-null effect matches the predicate, and false when there
        // are no effects.
        if( effect != null && effect.Match(pred) ){
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Picks the best effect under compare. The first non-null effect for which compare(effect,
    /// effect) is 0 becomes the candidate, and a later effect replaces it when compare(candidate,
    /// effect) is above 0. With the rate comparators above, non-matching effects return -1 against
    /// themselves and are never picked, so the result is the highest-rate match or null.
    /// </summary>
    public Effects.Base GetEffect(System.Comparison<Effects.Base> compare){
      if( effects == null ){
        return null;
      }

      Effects.Base ret = null;

      var l = effects.Length;
      for( var i = 0; i < l; i++ ){
        var effect = effects[i];
        if( effect != null ){
          if( ret == null ){
            if( compare.Invoke(effect, effect) == 0 ){
              ret = effect;
            }
          }else{
            if( compare.Invoke(ret, effect) > 0 ){
              ret = effect;
            }
          }
        }
      }

      return ret;
    }
  }
}
