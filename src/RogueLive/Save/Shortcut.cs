/*
 * Saves one shortcut slot as a kind plus an item or skill id.
 */
namespace RogueLive.Save {
    // ショートカット1つ分のセーブデータ
    [System.Serializable]
    public struct Shortcut {
        public enum Type { None, Item, Skill, Craft }

        public Type type;
        public int id; // アイテムID・スキルID
    }
}
