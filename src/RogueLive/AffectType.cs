namespace RogueLive
{
	// 効果の種類 (物理・精神)
	public enum AffectType
	{
		/// <summary>
		/// Neither physical nor mental.
		/// </summary>
		None,
		Physical,
		Mental,
	}
}
