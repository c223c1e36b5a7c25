/*
 * Lists the skills that a growth item can raise, pages them across a fixed set of row slots, shows
 * the selected skill's costs and detail, and on a confirmed choice spends the item and raises that
 * skill by one level. OpenWindow(itemNode) filters CommonObjects.skillBag by the item's effects
 * into `skills`, sorts it by the saved sort mode, sets the shared page selector's page count and
 * redraws the rows and the selection. Update picks up page changes by comparing the cached page
 * with the selector's page. A second click on the selected row, or the grow button, opens a choice
 * prompt and queues JobChoice in `flow`, which Update runs each frame. InitWindow must run first
 * because it builds `nodes`, `flow` and `skills`.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using RogueLive.Effects;
using RogueLive;

namespace RogueLive{
public class GrowSkillWindow : MonoBehaviour, IMenuWindow
{
	/// <summary>
	/// Sort modes indexed by the saved growSkillSort value; OnClickSort cycles through them by
	/// member count, so a new member joins the cycle.
	/// </summary>
	enum Sort{
		Battle,
		Magic,
		Survival,
		Craft,
		Basic,
	}

	[SerializeField]
	private ScrollRect detailScroll;
	[SerializeField]
	private TextMeshProUGUI detailText;
	[SerializeField]
	private Transform skillList;
	/// <summary>
	/// One entry per child of skillList; its length is the page size.
	/// </summary>
	private Node[] nodes;
	/// <summary>
	/// Cached page, compared with the page selector every frame to detect page changes.
	/// </summary>
	private int page;
	/// <summary>
	/// Row slot within the current page (0 to nodes.Length - 1), not an index into skills.
	/// </summary>
	private int selectedIndex;

	[SerializeField]
	private GrowthWindow growthWindow;

	/// <summary>
	/// Growth item being spent; set by OpenWindow and cleared by CloseWindow.
	/// </summary>
	private ItemBag.Node itemNode;

	/// <summary>
	/// Skills this item can raise, in the current sort order.
	/// </summary>
	private List<SkillState> skills;
	private Carving.JobFlow flow;

	/// <summary>
	/// Cached row widgets plus the skill shown in that row; state and param are null when the row
	/// lies past the end of the list.
	/// </summary>
	private class Node{
		public Image icon{get; set;}
		public TextMeshProUGUI name{get; set; }
		public TextMeshProUGUI level{get; set;}
		public Button button{get; set; }
		public SkillState state{get; set; }
		public SkillTable.Param param{get; set; }
	}

	public void InitWindow(){
		flow = new Carving.JobFlow(1);
		
		nodes = new Node[skillList.childCount];
		// Each child needs "Icon", "Name" and "Param" children and a Button on itself; a missing
		// child makes Find return null and the GetComponent call throw.
		for(int i = 0, imax = nodes.Length; i < imax; i++){
			var node = new Node();
			
			var trans = skillList.GetChild(i);
			node.icon = trans.Find("Icon").GetComponent<Image>();
			node.name = trans.Find("Name").GetComponent<TextMeshProUGUI>();
			node.level = trans.Find("Param").GetComponent<TextMeshProUGUI>();
			node.button = trans.GetComponent<Button>();
			
			nodes[i] = node;
		}
		skills = new List<SkillState>(CommonObjects.skillBag.Count);
	}
	void Update(){
		// While flow.Update() returns true, page polling is skipped for that frame.
		if(flow.Update()){ return; }
		if(page != CommonObjects.pageSelecter.page){
			page = CommonObjects.pageSelecter.page;
			
			UpdateList();
			// Reselects the same slot on the new page, so the detail text and the "+1" marker
			// follow the slot.
			SelectSkill(selectedIndex);
		}
	}
	public MapObjectController.Decide UpdateWindow(){
		return MapObjectController.Decide.None;
	}
	public void OpenWindow(ItemBag.Node itemNode){
		skills.Clear();
		
		this.itemNode = itemNode;
		// Listing and sorting come before SetPageMax and UpdateList because both read skills.
		ListupSkills();
		SortSkills();
		gameObject.SetActive(true);
		CommonObjects.pageSelecter.gameObject.SetActive(true);
		
		// Page count is skills.Count / rows rounded up, at least 1; for example 13 skills with 6
		// rows gives (13 + 5) / 6 = 3 pages, and an empty list still has one page.
		CommonObjects.pageSelecter.SetPageMax(Mathf.Max((skills.Count + nodes.Length - 1) / nodes.Length, 1));
		CommonObjects.pageSelecter.SetPage(page);
		
		UpdateList();
		SelectSkill(selectedIndex);
	}
	/// <summary>
	/// The type of effect 0 picks the mode. For GrowSkill, the parameters of every GrowSkill effect
	/// are skill IDs. For GrowSkillType, the first parameter of effect 0 picks a skill category,
	/// and GrowSkill effects from index 1 on add extra IDs.
	/// </summary>
	void ListupSkills(){
		var itemParam = CommonObjects.itemTable[itemNode.state.id];
		switch(itemParam.GetEffect(0).type){
		case RogueLive.Effects.Type.GrowSkill:
			List<int> skillIDs = new List<int>(ItemTable.effectMax * Param.paramMax);
			for(int i = 0; i < ItemTable.effectMax; i++){
				Param effect = itemParam.GetEffect(i);
				if(effect.type != RogueLive.Effects.Type.GrowSkill){ continue; }
				for(int j = 0; j < Param.paramMax; j++){
					int skillID = (int)effect[j];
					// A negative ID anywhere lists the whole skill bag and ignores every later
					// effect; for example parameters [5, -1] list all skills. Zero IDs are
					// skipped.
					if(skillID < 0){
						skills.Clear();
						for(int k = 0, kmax = CommonObjects.skillBag.Count; k < kmax; k++){
							skills.Add(CommonObjects.skillBag[k]);
						}
						return;
					}else if(skillID > 0){
						skillIDs.Add(skillID);
					}
				}
			}
			// Keeps skill bag order; an ID that no owned skill has adds nothing, and a repeated ID
			// lists its skill only once because the loop runs over the bag.
			skills.Clear();
			for(int i = 0, imax = CommonObjects.skillBag.Count; i < imax; i++){
				var state = CommonObjects.skillBag[i];
				if(skillIDs.Contains(state.id)){
					skills.Add(state);
				}
			}
		break;
		
		case RogueLive.Effects.Type.GrowSkillType:
			// Effect 0 holds the category in this mode, so only effects 1 onward are scanned;
			// negative IDs are simply ignored here.
			List<int> ids = new List<int>((ItemTable.effectMax - 1) * Param.paramMax);
			for(int i = 1; i < ItemTable.effectMax; i++){
				Param effect = itemParam.GetEffect(i);
				if(effect.type != RogueLive.Effects.Type.GrowSkill){ continue; }
				for(int j = 0; j < Param.paramMax; j++){
					int skillID = (int)effect[j];
					if(skillID > 0){
						ids.Add(skillID);
					}
				}
			}
			SkillTable.Flag type = SkillTable.Flag.None;
			// 2 maps to Craft and 3 to Survival, which differs from the Sort enum's order; any
			// other value leaves the flag at None.
			switch((int)itemParam.GetEffect(0)[0]){
			case 0: type = SkillTable.Flag.Battle;   break;
			case 1: type = SkillTable.Flag.Magic;    break;
			case 2: type = SkillTable.Flag.Craft;    break;
			case 3: type = SkillTable.Flag.Survival; break;
			case 4: type = SkillTable.Flag.Basic;    break;
			default: break;
			}
			skills.Clear();
			for(int i = 0, imax = CommonObjects.skillBag.Count; i < imax; i++){
				var state = CommonObjects.skillBag[i];
				var param = CommonObjects.skillTable[state.id];
				// A skill is listed if it has the category flag or is named explicitly.
				if(param[type] || ids.Contains(state.id)){
					skills.Add(state);
				}
			}
		break;
		default:
		break;
		}
	}
	/// <summary>
	/// Does nothing; this window is opened only through OpenWindow(itemNode).
	/// </summary>
	public void OpenWindow(){
	}
	/// <summary>
	/// Leaves the page selector visible; GrowthWindow.CloseWindow is the one that hides it.
	/// </summary>
	public void CloseWindow(){
		this.itemNode = null;
		skills.Clear();
		
		gameObject.SetActive(false);
	}
	void UpdateList(){
		// Recomputes the page count from the current list; if it changed, the page is re-read from
		// the selector in case the selector moved it.
		int pageMax = CommonObjects.pageSelecter.pageMax;
		CommonObjects.pageSelecter.SetPageMax(Mathf.Max((skills.Count + nodes.Length - 1) / nodes.Length, 1));
		if(pageMax != CommonObjects.pageSelecter.pageMax){
			page = CommonObjects.pageSelecter.page;
		}
		for(int i = 0, imax = nodes.Length; i < imax; i++){
			var node = nodes[i];
			// For example, slot 2 on page 1 with 6 rows shows skills[8].
			int index = i + page * nodes.Length;
			if(index < skills.Count){
				node.state = skills[index];
				node.param = CommonObjects.skillTable[node.state.id];
				
				node.name.SetText(node.param.name);
				node.level.SetText(String.Format("<mspace=1.3em>  {0,2}/{1,2}</mspace>", node.state.level, node.param.levelMax));
				
				node.icon.gameObject.SetActive(true);
				node.icon.sprite = CommonObjects.menuWindow.GetIcon(node.param);
			}else{
				node.name.SetText("----");
				node.level.SetText("<mspace=1.3em>--</mspace>");
				node.state = null;
				node.param = null;
				
				node.icon.gameObject.SetActive(false);
			}
			 // Re-enables every row; SelectSkill then disables only the selected one.
			 node.button.interactable = true;
		}
	}
	/// <summary>
	/// index is a row slot. Shows the skill's life, stamina and spirit costs against the player's
	/// current values (rounded up), its cool time and its detail text, then resets the scroll to
	/// the top. The selected row's level gets a "+1" to preview the growth.
	/// </summary>
	void SelectSkill(int index){
		int search = index + page * nodes.Length;
		if(search < skills.Count){
			var param = nodes[index].param;

			detailText.SetText(	
				String.Format("<mspace=1.8em>  ライフ:</mspace><mspace=1.3em>{0,3}/{1,3}</mspace><mspace=1.8em>   スタミナ:</mspace><mspace=1.3em>{2,3}/{3,3}</mspace>\n",
				              param.needLife,
				              Mathf.CeilToInt(GameManager.Player.Life),
				              param.needStamina,
				              Mathf.CeilToInt(GameManager.Player.Stamina)) +
				String.Format("<mspace=1.8em>スピリット:</mspace><mspace=1.3em>{0,3}/{1,3}</mspace><mspace=1.8em> クールタイム:</mspace><mspace=1.3em>{2,3}</mspace>\n",
				              param.needSpirit,
				              Mathf.CeilToInt(GameManager.Player.Spirit),
				              param.coolTime) +
				Utility.ReplaceTagText(param.detail));
			Utility.UpdateScrollText(detailText);
			detailScroll.verticalNormalizedPosition = 1.0f;
		}else{
			detailText.SetText(String.Empty);
		}
		for(int i = 0, imax = nodes.Length; i < imax; i++){
			var node = nodes[i];
			if(node.state == null){
				node.level.SetText("<mspace=1.3em>--</mspace>");
				continue;
			}
			if(i == index){
				node.level.SetText(String.Format("<mspace=1.3em>{0,2}+1/{1,2}</mspace>", node.state.level, node.param.levelMax));
			}else{
				node.level.SetText(String.Format("<mspace=1.3em>  {0,2}/{1,2}</mspace>", node.state.level, node.param.levelMax));
			}
		}
		// The old slot is re-enabled before the new one is disabled, so after this step only the
		// selected row's button is off.
		nodes[selectedIndex].button.interactable = true;
		nodes[index].button.interactable =false;
		selectedIndex = index;
	}
	/// <summary>
	/// The first click selects a row; clicking the row that is already selected starts growth.
	/// </summary>
	public void OnClickSkill(int index){
		CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
		int oldIndex = selectedIndex;
		SelectSkill(index);
		if(oldIndex == index){
			Growth();
		}
	}
	/// <summary>
	/// Acts only when the slot holds a skill. Below max level it opens the prompt and replaces any
	/// pending job with JobChoice; at max level it posts a message instead.
	/// </summary>
	void Growth(){
		int search = selectedIndex + page * nodes.Length;
		if(search < skills.Count){
			var node = nodes[selectedIndex];
			if(node.state.level < node.param.levelMax){
				CommonObjects.choicesSelecter.OpenWindow(node.param.name + "をアップしますか？", ChoicesSelecter.yesNo);
				flow.Clear();
				flow.PushBack(JobChoice);
			}else{
				CommonObjects.messageWindow.PushPlayer("これ以上アップできない");
			}
		}
	}
	public void OnClickGrowth(){
		CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
		Growth();
	}
	public void OnClickBack(){
		CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
		CloseWindow();
		growthWindow.OpenWindow();
	}
	/// <summary>
	/// Polled by flow; returning true keeps waiting. Choice 0 takes one unit of the item from
	/// rareBag, raises the level by one, calls LearnSkillorRecipe for the new state, and returns to
	/// the item list. Choice 1 only ends the job.
	/// </summary>
	bool JobChoice(){
		switch(CommonObjects.choicesSelecter.UpdateWindow()){
		case 0:
			CommonObjects.rareBag.Pop(itemNode, 1);
			var node = nodes[selectedIndex];
			node.state.level++;
			CommonObjects.messageWindow.PushPlayer(node.param.name + "が1アップした");
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
			
			CommonObjects.skillUpTable.LearnSkillorRecipe(node.state, false, false);
			
			// Reopening GrowthWindow rebuilds its item list from rareBag, so the spent item's
			// count is redrawn.
			CloseWindow();
			growthWindow.OpenWindow();
			return false;
		case 1:
			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			return false;
		default:
			return true;
		}
	}
	public void OnClickSort(){
		CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
		// Steps through modes 0 to 4 and wraps to 0; the value is kept in save data.
		CommonObjects.saveManager.saveData.growSkillSort = 
			(CommonObjects.saveManager.saveData.growSkillSort + 1) % Enum.GetValues(typeof(Sort)).Length;
		SortSkills();
		UpdateList();
		SelectSkill(selectedIndex);
	}
	/// <summary>
	/// A saved value outside the enum leaves the current order unchanged.
	/// </summary>
	void SortSkills(){
		switch((Sort)CommonObjects.saveManager.saveData.growSkillSort){
		case Sort.Battle:
			skills.Sort(SkillBag.CompareBattle);
			break;
		case Sort.Magic:
			skills.Sort(SkillBag.CompareMagic);
			break;
		case Sort.Craft:
			skills.Sort(SkillBag.CompareCraft);
			break;
		case Sort.Survival:
			skills.Sort(SkillBag.CompareSurvival);
			break;
		case Sort.Basic:
			skills.Sort(SkillBag.CompareBasic);
			break;
		default:
			break;
		}
	}
}
}
