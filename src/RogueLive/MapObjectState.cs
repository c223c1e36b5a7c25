/*
 * The saved state of one map object: an id, flag bits, a step and a power value. Valid treats any
 * id above zero as a real entry, and Clear resets every field so Valid becomes false. The indexer
 * and SetFlag read and write whole groups of bits at once.
 */
using Carving;

namespace RogueLive{
  // マップオブジェクトの保存される状態
  [System.Serializable]
  public struct MapObjectState{
    // 状態フラグ(値はluaの定数と同じ)
    [System.Flags]
    public enum Flag{
      None = 0,
      Save = 2,             // セーブポイントにする
      NoMove = 4,           // 移動しない
      Fellow = 8,           // 味方
      NPC = 16,             // 中立
      Enemy = 32,           // 敵
      NoDamage = 64,        // ダメージを受けない
      NoLift = 128,         // 持ち上げられない
      DoorOpen = 256,       // 扉が開いている
      Hide = 512,           // 隠れている
      Tame = 1024,          // 仲間モンスター
      Summon = 2048,        // 召喚モンスター
      Activated = 4096,     // イベント起動済み
      Destroyed = 8192,     // 破壊された
      NoPutInBag = 16384,   // かばんに入らない
      Sleep = 32768,        // 起動時眠っている
      PlaneMove = 65536,    // 段差を無視して移動
      Gizmo = 131072,       // エディタのギズモ表示
      Debug = 262144,       // デバッグ用
      NoDistance = 524288,  // 描画距離を無視
      Damaged = 1 << 20,    // このステップでダメージを受けた
      Organized = 1 << 21,  // 整理済み(死んでも失わない)
      Battle = 1 << 22,     // 戦闘中に出現した
    }

    public int id;
    [EnumFlags]
    public Flag flag;
    public int step;
    public float power;

    public bool this[Flag flag]{
      get{
        // True only when every requested bit is set. For example, [Fellow | Tame] needs both, and
        // Flag.None is always true.
        return ( this.flag & flag ) == flag;
      }
    }

    /// <summary>
    /// Sets or clears every bit of the given mask together.
    /// </summary>
    public void SetFlag(Flag flag, bool b){
      if( b ){
        this.flag |= flag;
      }else{
        this.flag &= ~flag;
      }
    }

    // 有効な状態か
    public bool Valid(){
      return id > 0;
    }

    public void Clear(){
      id = 0;
      flag = Flag.None;
      step = 0;
      power = 0.0f;
    }

    public void Copy(MapObjectState state){
      id = state.id;
      flag = state.flag;
      step = state.step;
      power = state.power;
    }
  }
}
