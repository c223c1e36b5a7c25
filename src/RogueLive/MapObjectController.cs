namespace RogueLive
{
	/// <summary>
	/// マップオブジェクトのコントローラ
	/// </summary>
	public class MapObjectController
	{
		/// <summary>
		/// 行動の種類
		/// </summary>
		public enum Decide
		{
			None,
			Move,
			Turn,
			Attack,
			Lift,
			Throw,
			UseItem,
			PutInBag,
			TakeOutBag,
			Menu,
			Camp,
			Craft,
			UseOneStepSkill,
			UseZeroStepSkill,
			SelfSkill,
			OneStepEvent,
			ZeroStepEvent,
		}

		protected readonly MapObject obj;

		public MapObjectController(MapObject obj)
		{
			this.obj = obj;
		}

		/// <summary>
		/// 決定した行動
		/// </summary>
		public Decide decide { get; private set; }

		/// <summary>
		/// 行動を決定する
		/// </summary>
		public Decide DecideAction()
		{
			// The result stays in decide until ResetAction or the next call replaces it.
			decide = ThinkAction();
			return decide;
		}

		/// <summary>
		/// 決定した行動を取り消す(移動経路は残す)
		/// </summary>
		public void ResetAction()
		{
			decide = Decide.None;
		}

		/// <summary>
		/// 思考
		/// </summary>
		public virtual Decide ThinkAction()
		{
			// The base controller never acts; subclasses override this.
			return Decide.None;
		}

		/// <summary>
		/// 行動を実行する
		/// </summary>
		/// <returns>実行できたらtrue</returns>
		public virtual bool Execute(Decide action)
		{
			return false;
		}

		/// <summary>
		/// 行動できるか(倒れている、持たれている時はできない)
		/// </summary>
		protected bool CanAction()
		{
			// Life at zero or below counts as down, and a set underObject means something holds
			// this object; either blocks action.
			if (obj.Destroyed || obj.Life <= 0f || obj.underObject != null)
			{
				return false;
			}
			// デバッグ用 プレイヤー以外は行動しない
			if (DebugWindow.NoAction && !obj.IsPlayer)
			{
				return false;
			}
			return true;
		}
	}
}
