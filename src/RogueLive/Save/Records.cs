/*
 * Holds the running play statistics that go into a save: counts of actions, damage totals, money,
 * travel and play time. Each value lives in a private [SerializeField] field so Unity's
 * JsonUtility writes and reads it, while game code updates it through the public property. Every
 * setter caps the stored value at an upper limit so counters stop at the limit instead of running
 * past it. PlayTime has its own limit, and every other value shares paramMax. AttackMax and
 * ReceivedMax also keep the largest value seen. The getters return the field unchanged.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RogueLive.Save {
    /// <summary>
    /// Required for JsonUtility to write the instance held by SaveData; without it the whole block
    /// of records would be left out of the JSON.
    /// </summary>
    [System.Serializable]
    public class Records {
        /// <summary>
        /// The setter stores the smaller of the new value and playTimeMax, so time added past the
        /// cap is dropped. For example, with 3599990 stored, adding 20 stores 3599999.
        /// </summary>
        public float PlayTime {
            get { return playTime; }
            set { playTime = Mathf.Min(value, Records.playTimeMax); }
        }

        /// <summary>
        /// All int counters below follow this pattern. Only the upper end is clamped, so a negative
        /// value is stored as given. Because paramMax is under half of int.MaxValue, adding up to
        /// paramMax to a capped counter still fits in an int before Mathf.Min brings it back down.
        /// For example, 999999999 + 5 gives 1000000004, which is stored as 999999999.
        /// </summary>
        public int WalkNum {
            get { return walkNum; }
            set { walkNum = Mathf.Min(value, Records.paramMax); }
        }

        public int CampInNum {
            get { return campInNum; }
            set { campInNum = Mathf.Min(value, Records.paramMax); }
        }

        public int DeadNum {
            get { return deadNum; }
            set { deadNum = Mathf.Min(value, Records.paramMax); }
        }

        public int KillNum {
            get { return killNum; }
            set { killNum = Mathf.Min(value, Records.paramMax); }
        }

        public int BreakNum {
            get { return breakNum; }
            set { breakNum = Mathf.Min(value, Records.paramMax); }
        }

        public int AttackNum {
            get { return attackNum; }
            set { attackNum = Mathf.Min(value, Records.paramMax); }
        }

        public int DamageNum {
            get { return damageNum; }
            set { damageNum = Mathf.Min(value, Records.paramMax); }
        }

        /// <summary>
        /// Float totals use paramMax converted to float. At that size a float only holds multiples
        /// of 64, so the cap becomes 1000000000, and small additions near it can be lost to
        /// rounding.
        /// </summary>
        public float AttackDamage {
            get { return attackDamage; }
            set { attackDamage = Mathf.Min(value, Records.paramMax); }
        }

        public float ReceivedDamage {
            get { return receivedDamage; }
            set { receivedDamage = Mathf.Min(value, Records.paramMax); }
        }

        public int UseFood {
            get { return useFood; }
            set { useFood = Mathf.Min(value, Records.paramMax); }
        }

        public int UseDrug {
            get { return useDrug; }
            set { useDrug = Mathf.Min(value, Records.paramMax); }
        }

        public int UseTool {
            get { return useTool; }
            set { useTool = Mathf.Min(value, Records.paramMax); }
        }

        public int UseSkill {
            get { return useSkill; }
            set { useSkill = Mathf.Min(value, Records.paramMax); }
        }

        public int SetSkill {
            get { return setSkill; }
            set { setSkill = Mathf.Min(value, Records.paramMax); }
        }

        public int LiftItem {
            get { return liftItem; }
            set { liftItem = Mathf.Min(value, Records.paramMax); }
        }

        public int ThrowItem {
            get { return throwItem; }
            set { throwItem = Mathf.Min(value, Records.paramMax); }
        }

        public int CraftNum {
            get { return craftNum; }
            set { craftNum = Mathf.Min(value, Records.paramMax); }
        }

        public int PutInItem {
            get { return putInItem; }
            set { putInItem = Mathf.Min(value, Records.paramMax); }
        }

        public int ChangeWeaponNum {
            get { return changeWeaponNum; }
            set { changeWeaponNum = Mathf.Min(value, Records.paramMax); }
        }

        public int ChangeHeadNum {
            get { return changeHeadNum; }
            set { changeHeadNum = Mathf.Min(value, Records.paramMax); }
        }

        public int ChangeBodyNum {
            get { return changeBodyNum; }
            set { changeBodyNum = Mathf.Min(value, Records.paramMax); }
        }

        public int ChangeAccessoryNum {
            get { return changeAccessoryNum; }
            set { changeAccessoryNum = Mathf.Min(value, Records.paramMax); }
        }

        public int OpenBag {
            get { return openBag; }
            set { openBag = Mathf.Min(value, Records.paramMax); }
        }

        /// <summary>
        /// Works as a high-water mark: the stored value never goes down. With 50 stored, setting 30
        /// keeps 50, and setting 80 stores 80, still capped at paramMax.
        /// </summary>
        public float AttackMax {
            get { return attackMax; }
            set { attackMax = Mathf.Min(Mathf.Max(value, attackMax), Records.paramMax); }
        }

        /// <summary>
        /// Same high-water rule as AttackMax.
        /// </summary>
        public float ReceivedMax {
            get { return receivedMax; }
            set { receivedMax = Mathf.Min(Mathf.Max(value, receivedMax), Records.paramMax); }
        }

        public int BuyNum {
            get { return buyNum; }
            set { buyNum = Mathf.Min(value, Records.paramMax); }
        }

        public int SellNum {
            get { return sellNum; }
            set { sellNum = Mathf.Min(value, Records.paramMax); }
        }

        public int BuyMoney {
            get { return buyMoney; }
            set { buyMoney = Mathf.Min(value, Records.paramMax); }
        }

        public int SellMoney {
            get { return sellMoney; }
            set { sellMoney = Mathf.Min(value, Records.paramMax); }
        }

        public int TotalMoney {
            get { return totalMoney; }
            set { totalMoney = Mathf.Min(value, Records.paramMax); }
        }

        public int MoveMap {
            get { return moveMap; }
            set { moveMap = Mathf.Min(value, Records.paramMax); }
        }

        public int MoveCamp {
            get { return moveCamp; }
            set { moveCamp = Mathf.Min(value, Records.paramMax); }
        }

        public int Rescue {
            get { return rescue; }
            set { rescue = Mathf.Min(value, Records.paramMax); }
        }

        public int AvoidNum {
            get { return avoidNum; }
            set { avoidNum = Mathf.Min(value, Records.paramMax); }
        }

        public int AvoidedNum {
            get { return avoidedNum; }
            set { avoidedNum = Mathf.Min(value, Records.paramMax); }
        }

        public int TresureBox {
            get { return tresureBox; }
            set { tresureBox = Mathf.Min(value, Records.paramMax); }
        }

        public int JudgeNum {
            get { return judgeNum; }
            set { judgeNum = Mathf.Min(value, Records.paramMax); }
        }

        public int SearchNum {
            get { return searchNum; }
            set { searchNum = Mathf.Min(value, Records.paramMax); }
        }

        public int TameNum {
            get { return tameNum; }
            set { tameNum = Mathf.Min(value, Records.paramMax); }
        }

        public int SummonNum {
            get { return summonNum; }
            set { summonNum = Mathf.Min(value, Records.paramMax); }
        }

        public int PowerNum {
            get { return powerNum; }
            set { powerNum = Mathf.Min(value, Records.paramMax); }
        }

        public int DigNum {
            get { return digNum; }
            set { digNum = Mathf.Min(value, Records.paramMax); }
        }

        public int ChargesDownloadNum {
            get { return chargesDownloadNum; }
            set { chargesDownloadNum = Mathf.Min(value, Records.paramMax); }
        }

        /// <summary>
        /// JsonUtility matches fields by name, not by order. Reordering these fields is harmless,
        /// but renaming one leaves its value at the default when older saves are read.
        /// </summary>
        [SerializeField]
        private float playTime;
        [SerializeField]
        private int walkNum;
        [SerializeField]
        private int campInNum;
        [SerializeField]
        private int deadNum;
        [SerializeField]
        private int killNum;
        [SerializeField]
        private int breakNum;
        [SerializeField]
        private int attackNum;
        [SerializeField]
        private int damageNum;
        [SerializeField]
        private float attackDamage;
        [SerializeField]
        private float receivedDamage;
        [SerializeField]
        private int avoidNum;
        [SerializeField]
        private int avoidedNum;
        [SerializeField]
        private int putInItem;
        [SerializeField]
        private int useFood;
        [SerializeField]
        private int useDrug;
        [SerializeField]
        private int useTool;
        [SerializeField]
        private int useSkill;
        [SerializeField]
        private int setSkill;
        [SerializeField]
        private int liftItem;
        [SerializeField]
        private int throwItem;
        [SerializeField]
        private int craftNum;
        [SerializeField]
        private int changeWeaponNum;
        [SerializeField]
        private int changeHeadNum;
        [SerializeField]
        private int changeBodyNum;
        [SerializeField]
        private int changeAccessoryNum;
        [SerializeField]
        private int openBag;
        [SerializeField]
        private float attackMax;
        [SerializeField]
        private float receivedMax;
        [SerializeField]
        private int buyNum;
        [SerializeField]
        private int sellNum;
        [SerializeField]
        private int totalMoney;
        [SerializeField]
        private int buyMoney;
        [SerializeField]
        private int sellMoney;
        [SerializeField]
        private int moveMap;
        [SerializeField]
        private int moveCamp;
        [SerializeField]
        private int rescue;
        [SerializeField]
        private int tresureBox;
        [SerializeField]
        private int judgeNum;
        [SerializeField]
        private int searchNum;

        [SerializeField]
        private int tameNum;
        [SerializeField]
        private int summonNum;
        [SerializeField]
        private int powerNum;
        [SerializeField]
        private int digNum;
        [SerializeField]
        private int chargesDownloadNum;

        /// <summary>
        /// Shared cap for every counter and float total except PlayTime.
        /// </summary>
        private static readonly int paramMax = 999999999;
        /// <summary>
        /// Cap used only by PlayTime.
        /// </summary>
        private static readonly float playTimeMax = 3599999f;
    }
}
