/*
 * Uses a one-step skill. Check and Execute test the life, stamina and spirit costs and skill
 * jamming; Execute then pays the costs and turns the object, and the effect slots run once the
 * turn finishes. As with item use, each applied effect pauses on motherFlow until effectFlow is
 * idle. The stored skill is cleared when the slots run out or a check fails.
 */
using UnityEngine;
using Carving;
using RogueLive.Effects;

namespace RogueLive.Actions
{
	public class UseSkill
	{
		private readonly MapObject obj;

		private SkillTable.Param skillParam;
		private string skillName;

		private int effectNum;
		private bool chain;

		public UseSkill( MapObject obj )
		{
			this.obj = obj;
		}

		public SkillState skillState
		{
			get;
			private set;
		}

		public MapObjectController.Decide GetAction()
		{
			return MapObjectController.Decide.UseOneStepSkill;
		}

		public bool Check( SkillState state, SkillTable.Param param, string skillName )
		{
			if ( obj.underObject != null || obj.liftUpObject != null )
			{
				skillState = null;
				skillParam = null;
				this.skillName = null;
				return false;
			}

			// Life must stay above the cost: with needLife 10, Life 10 is refused and Life 11
			// leaves 1. Stamina and spirit may reach exactly 0.
			if ( param.needLife > 0 && obj.Life <= param.needLife )
			{
				skillState = null;
				skillParam = null;
				this.skillName = null;
				return false;
			}

			if ( param.needStamina > 0 && obj.Stamina < param.needStamina )
			{
				skillState = null;
				skillParam = null;
				this.skillName = null;
				return false;
			}

			if ( param.needSpirit > 0 && obj.Spirit < param.needSpirit )
			{
				skillState = null;
				skillParam = null;
				this.skillName = null;
				return false;
			}

			if ( ( obj as CharacterObject ).buffs.CheckEffect( x => { return x.type == Type.JamSkill; } ) )
			{
				if ( obj.IsPlayer )
				{
					CommonObjects.messageWindow.PushPlayer( "スキルが封じられている" );
				}
				skillState = null;
				skillParam = null;
				this.skillName = null;
				return false;
			}

			skillState = state;
			skillParam = param;
			this.skillName = skillName;
			return true;
		}

		public bool Execute()
		{
			// The checks repeat because values can change between Check and Execute. Here a jam
			// fails without a player message.
			chain = false;
			if ( skillParam.needLife > 0 && obj.Life <= skillParam.needLife )
			{
				skillState = null;
				skillParam = null;
				skillName = null;
				return false;
			}

			if ( skillParam.needStamina > 0 && obj.Stamina < skillParam.needStamina )
			{
				skillState = null;
				skillParam = null;
				skillName = null;
				return false;
			}

			if ( skillParam.needSpirit > 0 && obj.Spirit < skillParam.needSpirit )
			{
				skillState = null;
				skillParam = null;
				skillName = null;
				return false;
			}

			if ( ( obj as CharacterObject ).buffs.CheckEffect( x => { return x.type == Type.JamSkill; } ) )
			{
				skillState = null;
				skillParam = null;
				skillName = null;
				return false;
			}

			// A non-empty custom name wins over the table name. LevelString adds "+n" only above
			// level 1.
			string sname = skillName != null && skillName.Length > 0 ? skillName : skillParam.name;
			CommonObjects.messageWindow.Push( obj.Name + "は" + sname + skillState.LevelString() + "を発動", obj );

			obj.Life -= skillParam.needLife;
			obj.Stamina -= skillParam.needStamina;
			obj.Spirit -= skillParam.needSpirit;

			effectNum = 0;
			obj.motherFlow.Clear();
			// Effects wait for the turn: JobWaitTurn polls RunningTurn and starts SkillEffect once
			// it ends.
			obj.motherFlow.PushBack( JobWaitTurn );
			obj.Turn();

			return true;
		}

		/// <summary>
		/// Always returns true. SkillEffect either replaces it with JobNextEffect or clears
		/// motherFlow, and either one ends it.
		/// </summary>
		private bool JobWaitTurn()
		{
			if ( !obj.RunningTurn() )
			{
				SkillEffect();
			}

			return true;
		}

		private bool SkillEffect()
		{
			// Same slot walk as item use, with the skill level passed to each effect. effectNum
			// resumes after the paused slot.
			for ( ; effectNum < SkillTable.effectMax; effectNum++ )
			{
				Param param = skillParam.GetEffect( effectNum );
				if ( param.Valid() )
				{
					string sname = skillName != null && skillName.Length > 0 ? skillName : skillParam.name;
					Base effect = Manager.Create( new EffectInfo() { name = sname, param = param, skillParam = skillParam, level = skillState.level } );
					if ( effect != null )
					{
						effect.chain = chain;
						chain = false;
						if ( ( effect.param[ Flag.Use ] && effect.UseSelf( obj ) ) ||
							 ( effect.param[ Flag.UseOther ] && effect.UseOther( obj ) ) )
						{
							if ( effect.param[ Flag.UpdateStatus ] )
							{
								obj.StatusAjustment();
							}

							chain = true;

							effectNum++;
							obj.motherFlow.Clear();
							obj.motherFlow.PushBack( JobNextEffect );
							return true;
						}
					}
				}
			}

			skillState = null;
			skillParam = null;
			skillName = null;

			obj.StatusAjustment();
			obj.motherFlow.Clear();
			return false;
		}

		/// <summary>
		/// Resumes the slot walk only once effectFlow is idle.
		/// </summary>
		private bool JobNextEffect()
		{
			if ( !obj.effectFlow.Running() )
			{
				SkillEffect();
			}

			return true;
		}
	}
}
