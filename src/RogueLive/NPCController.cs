/*
 * Gives a stationary character AI that, after the base controller, stays idle unless the target is
 * within activateRange. When in range it tries escaping from the target first, then a random move.
 */
namespace RogueLive
{
	/// <summary>
	/// 固定キャラクタのコントローラ
	/// </summary>
	public class NPCController : CharaController
	{
		private readonly MapObject targetObj;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public NPCController(CharacterObject obj, MapObject targetObj) : base(obj)
		{
			this.targetObj = targetObj;
		}

		/// <summary>
		/// 思考
		/// </summary>
		public override Decide ThinkAction()
		{
			// 行動しないなら終了
			if (!this.CanAction()) return Decide.None;

			{
				var decide = base.ThinkAction();
				if (decide != Decide.None) return decide;
			}

			var actionParam = (obj as CharacterObject).actionParam;
			// ターゲットと距離が離れているなら動かない
			var targetDist = 0;
			var horizontalDirection = MapDirection.GetHorizontalDirection(obj.pos, targetObj.pos);
			// When the horizontal direction is None, targetDist stays 0, so the target always
			// counts as within range.
			if (horizontalDirection != MapDirection.Type.None)
			{
				targetDist = obj.GetTurnBox(horizontalDirection).GetDistance(obj.pos, targetObj.pos, targetObj.GetForwardBox());
			}
			if (targetDist > actionParam.activateRange) return Decide.None;

			// 逃げる
			{
				var decide = ActionEscape(targetObj, 0f);
				if (decide != Decide.None) return decide;
			}
			// ランダム移動
			{
				var decide = ActionRandomMove(actionParam.randomMoveRate);
				if (decide != Decide.None) return decide;
			}
			return Decide.None;
		}
	}
}
