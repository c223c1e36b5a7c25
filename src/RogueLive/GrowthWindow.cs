/*
 * Lists the rare-bag items whose first effect is a growth type, pages them across row slots, and
 * passes the chosen item to the parameter or skill growth window. OpenWindow rebuilds `items` from
 * rareBag, sorts it, sets the shared page selector and redraws; Update redraws when the selector's
 * page changes. Use closes this window, which also hides the page selector and closes both child
 * windows, and then opens the matching child with the item's bag node. InitWindow also initializes
 * both child windows, so it must run before either one opens.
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
public class GrowthWindow : MonoBehaviour, IMenuWindow
{
	/// <summary>
	/// Sort modes indexed by the saved growItemSort value and cycled by OnClickSort.
	/// </summary>
	enum Sort{
		ID,
		Name,
	}

	[SerializeField]
	private Transform itemList;
	/// <summary>
	/// One entry per child of itemList; its length is the page size.
	/// </summary>
	private Node[] nodes;
	private int page;
	private int selectedIndex;

	[SerializeField]
	private ScrollRect detailScroll;
	[SerializeField]
	private TextMeshProUGUI detailText;

    [SerializeField]
    private GrowParamWindow growParamWindow;
    [SerializeField]
    private GrowSkillWindow growSkillWindow;

    /// <summary>
    /// Growth items filtered from rareBag, in the current sort order.
    /// </summary>
    private List<ItemBag.Node> items;
	
	/// <summary>
	/// Cached row widgets plus the item shown in that row; the data fields are null for empty rows.
	/// </summary>
	private class Node{
		public Image icon{get; set; }
		public TextMeshProUGUI name{get; set; }
		public TextMeshProUGUI bagNum{get; set; }
		public Button button{get; set; }
		public MapObjectTable.Param objParam{get; set; }
		public ItemTable.Param itemParam{get; set; }
		public ItemBag.Node bag{get; set; }
	}
	
	public void InitWindow(){
		items = new List<ItemBag.Node>(CommonObjects.rareBag.Count);
		
		nodes = new Node[itemList.childCount];
		for(int i = 0, imax = nodes.Length; i < imax; i++){
			var node = new Node();
			
			var trans = itemList.GetChild(i);
			node.icon = trans.Find("Icon").GetComponent<Image>();
			node.name = trans.Find("Name").GetComponent<TextMeshProUGUI>();
			// Each row needs "Icon", "Name" and "Stack" children and a Button on itself.
			node.bagNum = trans.Find("Stack").GetComponent<TextMeshProUGUI>();
			node.button = trans.GetComponent<Button>();
			
			nodes[i] = node;
		}
		
		growParamWindow.InitWindow();
		growSkillWindow.InitWindow();
	}
	void Update()
    {
		if(page != CommonObjects.pageSelecter.page){
			page = CommonObjects.pageSelecter.page;
			
			UpdateList();
			SelectItem(selectedIndex);
		}
	}
	public MapObjectController.Decide UpdateWindow(){ 
		return MapObjectController.Decide.None;
	}
	public void OpenWindow(){
		items.Clear();
		for(int i = 0, imax = CommonObjects.rareBag.Count; i < imax; i++){
			var node = CommonObjects.rareBag[i];
			var itemParam = CommonObjects.itemTable[node.state.id];
			// Only the type of the first effect decides whether an item counts as a growth item.
			switch(itemParam.GetEffect(0).type){
			case RogueLive.Effects.Type.GrowParam:
			case RogueLive.Effects.Type.GrowSkill:
			case RogueLive.Effects.Type.GrowSkillType:
				items.Add(node);
			break;
			default:
			break;
			}
		}
		
		SortGrowItems();
		gameObject.SetActive(true);
		CommonObjects.pageSelecter.gameObject.SetActive(true);
		// Page count is items.Count / rows rounded up, with a minimum of 1.
		CommonObjects.pageSelecter.SetPageMax(Mathf.Max((items.Count + nodes.Length - 1) / nodes.Length, 1));
		CommonObjects.pageSelecter.SetPage(page);
		
		UpdateList();
		SelectItem(selectedIndex);
	}
	public void CloseWindow(){
		items.Clear();
		
		gameObject.SetActive(false);
		CommonObjects.pageSelecter.gameObject.SetActive(false);
		growParamWindow.CloseWindow();
		growSkillWindow.CloseWindow();
	}

	void UpdateList(){
		int pageMax = CommonObjects.pageSelecter.pageMax;
		// If the page count changed, the page is re-read from the selector in case the selector
		// moved it.
		CommonObjects.pageSelecter.SetPageMax(Mathf.Max((items.Count + nodes.Length - 1) / nodes.Length, 1));
		if(pageMax != CommonObjects.pageSelecter.pageMax){
			page = CommonObjects.pageSelecter.page;
		}
		for(int i = 0, imax = nodes.Length; i < imax; i++){
			var node = nodes[i];
			int index = i + page * nodes.Length;
			if(index < items.Count){
				node.bag = items[index];
				node.objParam = CommonObjects.mapObjectTable[node.bag.state.id];
				node.itemParam = CommonObjects.itemTable[node.bag.state.id];
				
				node.name.SetText(node.objParam.Name);
				node.bagNum.SetText(String.Format("<mspace=1.3em>{0,3}</mspace>", node.bag.num));
				
				node.icon.gameObject.SetActive(true);
				node.icon.sprite = CommonObjects.menuWindow.GetIcon(node.itemParam);
			}else{
				node.name.SetText("----");
				node.bagNum.SetText("<mspace=1.3em>---</mspace>");
				node.objParam = null;
				node.itemParam = null;
				node.bag = null;
				
				node.icon.gameObject.SetActive(false);
			}
			node.button.interactable = true;
		}
	}
	/// <summary>
	/// index is a row slot. Shows the map object's detail for a filled slot or clears the text,
	/// then makes only the selected row's button non-interactable.
	/// </summary>
	void SelectItem(int index){
		int search = index + page * nodes.Length;
		if(search < items.Count){
			var param = nodes[index].objParam;
			detailText.SetText(Utility.ReplaceTagText(param.detail));
			Utility.UpdateScrollText(detailText);
			detailScroll.verticalNormalizedPosition = 1.0f;
		}else{
			detailText.SetText(String.Empty);
		}
		nodes[selectedIndex].button.interactable = true;
		nodes[index].button.interactable =false;
		selectedIndex = index;
	}
	public void OnClickItem(int index){
		CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
		int oldIndex = selectedIndex;
		SelectItem(index);
		if(oldIndex == index){
			Use();
		}
	}
	void Use(){
		int search = selectedIndex + page * nodes.Length;
		if(search < items.Count){
			// CloseWindow clears items but not nodes, so node.bag is still valid on the next line.
			CloseWindow();
			var node = nodes[selectedIndex];
            // GrowParam goes to the parameter window; both skill growth types go to
            // GrowSkillWindow, which reads the type again to build its list.
            switch(node.itemParam.GetEffect(0).type){
			case RogueLive.Effects.Type.GrowParam:
			growParamWindow.OpenWindow(node.bag);
			break;
            case RogueLive.Effects.Type.GrowSkill:
            case RogueLive.Effects.Type.GrowSkillType:
            growSkillWindow.OpenWindow(node.bag);
            break;
			default:
			break;
            }
		}
	}
	public void OnClickUse(){
		CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
		Use();
	}
	
	/// <summary>
	/// Ascending by item ID.
	/// </summary>
	private static int CompareID(ItemBag.Node a, ItemBag.Node b){
		return a.state.id - b.state.id;
	}
	/// <summary>
	/// Ascending by the map object's Name, using String.Compare's culture-sensitive comparison.
	/// </summary>
	private static int CompareName(ItemBag.Node a, ItemBag.Node b){
		return String.Compare(CommonObjects.mapObjectTable[a.state.id].Name, CommonObjects.mapObjectTable[b.state.id].Name);
	}
	public void OnClickSort(){
		CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
		CommonObjects.saveManager.saveData.growItemSort = 
			(CommonObjects.saveManager.saveData.growItemSort + 1) % Enum.GetValues(typeof(Sort)).Length;
		SortGrowItems();
		UpdateList();
		SelectItem(selectedIndex);
	}
	void SortGrowItems(){
		switch((Sort)CommonObjects.saveManager.saveData.growItemSort){
		case Sort.ID:
			items.Sort(CompareID);
			break;
		case Sort.Name:
			items.Sort(CompareName);
			break;
		default:
			break;
		}
	}
}
}
