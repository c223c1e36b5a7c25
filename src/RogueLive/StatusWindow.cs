/*
 * Writes the player's level, life, stamina, spirit and fullness into five text fields, each
 * current value followed by its maximum.
 */
using TMPro;
using UnityEngine;

namespace RogueLive
{
	public class StatusWindow : MonoBehaviour
	{
		[SerializeField] private TextMeshProUGUI levelText;
		[SerializeField] private TextMeshProUGUI lifeText;
		[SerializeField] private TextMeshProUGUI staminaText;
		[SerializeField] private TextMeshProUGUI spiritText;
		[SerializeField] private TextMeshProUGUI stomachText;

		// プレイヤーの状態を表示する(非表示中も呼ばれる)
		public void UpdateStatus()
		{
			var player = GameManager.Player;
			var data = CommonObjects.saveManager.saveData.player;

			levelText.SetText("Lv" + data.Level);
			// CeilToInt rounds values up. For example, 0.2 life left shows as 1, not 0, while any
			// life remains.
			lifeText.SetText("ライフ:" + Mathf.CeilToInt(player.Life) + "/" + Mathf.CeilToInt(player.status.life.Max));
			staminaText.SetText("スタミナ:" + Mathf.CeilToInt(player.Stamina) + "/" + Mathf.CeilToInt(player.status.stamina.Max));
			spiritText.SetText("スピリット:" + Mathf.CeilToInt(player.Spirit) + "/" + Mathf.CeilToInt(player.status.spirit.Max));
			// Fullness comes from save data, and its maximum is the fixed ParamTable.StomachMax
			// rather than a status value.
			stomachText.SetText("満腹度:" + Mathf.CeilToInt(data.Stomach) + "/" + ParamTable.StomachMax);
		}
	}
}
