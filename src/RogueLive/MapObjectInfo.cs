using UnityEngine;

namespace RogueLive{
  // マップオブジェクトの情報(プレハブ・シーンに置く)
  public class MapObjectInfo : MonoBehaviour{
    // ノードの種類
    public MapNode.Type type;

    // 保存される状態
    public MapObjectState state;

    // 占有するマスの範囲
    public MapNodeBox box;

    // イベント用のラベル
    public int label;

    // 向きを変える時に回すTransform
    public Transform rotateTransform;
  }
}
