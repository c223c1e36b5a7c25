/*
 * Keeps one persistent object whose startup coroutine sets up asset bundles, checks the data
 * version, reads every data table, loads sounds and particles, builds the bags and loads the
 * common save, and only then sets init. What it loads is published through static properties, so
 * other code reaches tables, bags and save data without a reference, while the UI and manager
 * accessors forward to fields serialized on the one kept instance. Code such as the camera waits
 * on init; a failed check leaves it false, so the game never starts. Reset and MoveMap clear
 * per-run state and the camera target.
 */
using UnityEngine;
using UnityEngine.UI;
using RogueLive.Save;

namespace RogueLive
{
	public class CommonObjects : MonoBehaviour
	{
        #region 静的変数
        /// <summary>
        /// The one kept instance; the serialized-field accessors dereference it, so they fail
        /// before the first Awake.
        /// </summary>
        private static CommonObjects    instance;

        private static readonly string  assetBundleURL      = "https://game-assets.example/AssetBundles/1";

        /// <summary>
        /// Created once and never replaced; Reset clears its fields in place.
        /// </summary>
        public static readonly MapBackupData    mapBackupData   = new MapBackupData();

        public static SaveManager               saveManager { get; private set; }
        public static MapObjectTable            mapObjectTable  { get; private set; }
        public static ItemTable                 itemTable   { get; private set; }
        public static EquipTable                equipTable  { get; private set; }
        public static SkillTable                skillTable  { get; private set; }
        public static RecipeTable               recipeTable { get; private set; }
        public static ActionTable               actionTable { get; private set; }
        public static DropTable                 dropTable   { get; private set; }
        public static ItemSetTable              itemSetTable    { get; private set; }
        public static LevelTable                levelTable  { get; private set; }
        public static SkillUpTable              skillUpTable    { get; private set; }
        public static CampTable                 campTable   { get; private set; }
        public static MapTable                  mapTable    { get; private set; }
        public static ShopTable                 shopTable   { get; private set; }
        public static QuestTable                questTable  { get; private set; }
        public static HintTable                 hintTable   { get; private set; }
        public static WordTable                 wordTable   { get; private set; }
        public static ExchangeTable             exchangeTable   { get; private set; }
        public static ChargesTable              chargesTable    { get; private set; }
        public static ChallengeTable            challengeTable{ get; private set; }
        public static ItemBag                   itemBag     { get; private set; }
        public static ItemBag                   rareBag     { get; private set; }
        public static ItemBag                   itemBox     { get; private set; }
        public static SkillBag                  skillBag    { get; private set; }
        public static RecipeBag                 recipeBag   { get; private set; }
        /// <summary>
        /// Set only at the very end of Initialize, after every load and check has passed.
        /// </summary>
        public static bool                      init        { get; private set; }
        public static AdMob                     adMob       { get; private set; }

        /// <summary>
        /// Step and Records go straight to the save data, so they need saveManager, which exists
        /// only from partway through Initialize.
        /// </summary>
        public static int       Step
        {
            get { return saveManager.saveData.step; }
            set { saveManager.saveData.step = value; }
        }
        public static Records   Records { get { return saveManager.saveData.records; } }

        /// <summary>
        /// These forward to references set in the inspector on the kept instance, not to loaded
        /// data.
        /// </summary>
        public static MessageWindow messageWindow   { get { return instance.messageWindowSerialized; } }
        public static CameraController      cameraController { get { return instance.cameraControllerSerialized; } }
        public static BagWindow             bagWindow   { get { return instance.bagWindowSerialized; } }
        public static MenuWindow            menuWindow  { get { return instance.menuWindowSerialized; } }
        public static StatusWindow          statusWindow{ get { return instance.statusWindowSerialized; } }
        public static EffectDisplay         effectDisplay    { get { return instance.damageDisplaySerialized; } }
        public static GameObject            namePlate   { get { return instance.NamePlateSerialized; } }
        public static ChoicesSelecter       choicesSelecter { get { return instance.choicesSelecterSerialized; } }
        public static NumberSelecter        numberSelecter  { get { return instance.numberSelecterSerialized; } }
        public static PageSelecter          pageSelecter{ get { return instance.pageSelecterSerialized; } }
        public static UnityEngine.Compass   compass     { get { return instance.compassSerialized; } }
        public static Shortcut              shortcut    { get { return instance.shortcutSerialized; } }
        public static SoundManager          soundManager    { get { return instance.soundManagerSerialized; } }
        public static ParticleManager       particleManager { get { return instance.particleManagerSerialized; } }
        public static DebugInfo             debugInfo   { get { return instance.debugInfoSerialized; } }
        #endregion

        #region シリアライズされた変数
        [SerializeField]
        private MessageWindow           messageWindowSerialized;
        [SerializeField]
        private CameraController        cameraControllerSerialized;
        [SerializeField]
        private StatusWindow            statusWindowSerialized;
        [SerializeField]
        private BagWindow               bagWindowSerialized;
        [SerializeField]
        private MenuWindow              menuWindowSerialized;
        [SerializeField]
        private EffectDisplay           damageDisplaySerialized;
        [SerializeField]
        private GameObject              NamePlateSerialized;
        [SerializeField]
        private ChoicesSelecter         choicesSelecterSerialized;
        [SerializeField]
        private NumberSelecter          numberSelecterSerialized;
        [SerializeField]
        private PageSelecter            pageSelecterSerialized;
        [SerializeField]
        private UnityEngine.Compass     compassSerialized;
        [SerializeField]
        private Shortcut                shortcutSerialized;
        [SerializeField]
        private SoundManager            soundManagerSerialized;
        [SerializeField]
        private ParticleManager         particleManagerSerialized;
        [SerializeField]
        private DebugInfo               debugInfoSerialized;
        #endregion

        //初期化と終了
        private void Awake()
        {
            // A later copy is destroyed with its whole GameObject before it can touch the statics,
            // so they keep pointing at the first set.
            if (instance != null && this != instance)
            {   //二つ以上あったらだめ。起動時の一度のみ
                Destroy(this.gameObject);
                return;
            }
            instance = this;
            // Kept across scene loads, so loaded data and UI live for the whole run of the app.
            DontDestroyOnLoad(this.gameObject);
            StartCoroutine(Initialize());
        }
        private System.Collections.IEnumerator Initialize()
        {
            // A mismatching company or product name ends the coroutine after a message, leaving
            // init false for good.
            if (Application.companyName != "Carving")
            {   //会社名変更して勝手にビルドしてお遊びの可能性があるための対策
                messageWindow.PushSystem("不正な会社名");
                yield break;
            }
            if (Application.productName != "RogueLive")
            {
                messageWindow.PushSystem("不正なアプリ名");
                yield break;
            }
            // Needs a direct child named Canvas carrying a CanvasScaler; otherwise this line
            // throws.
            CameraController.SetCanvasAspect(transform.Find("Canvas").GetComponent<CanvasScaler>());
            Carving.LuaManager.Initialize(typeof(RogueLive.Events.ScriptCommand));
            // Steps run strictly in order: tables come from the bundles set up first, and InitBags
            // reads capacities from ParamTable, which InitTables fills.
            yield return InitAssetBundle();
            yield return InitTables();
            yield return soundManager.LoadSounds();
            yield return particleManager.LoadParticles();
            saveManager = new SaveManager();
            InitBags();
            menuWindow.InitWindow();
            // Draws a seed from the current Unity random state and reseeds with it; the seed lives
            // only in this local.
            int seed = Random.Range(0, int.MaxValue);
            Random.InitState(seed);
            yield return LoadCommon();
            // The ad object is created before the install-source check below, so it exists even if
            // startup halts there.
            adMob = new AdMob();

            //GooglePlay経由でないアプリをチェック
            if (!Application.genuine)
            {   //プレイストアからインストールされたものではない
                messageWindow.PushSystem("Please re-install");
                // Looping forever keeps the coroutine alive and init false, so the game stays
                // halted with the message shown.
                while (true)
                {
                    yield return new WaitForSeconds(1);
                }
            }
            init = true;
        }
        private System.Collections.IEnumerator InitAssetBundle()
        {
            AssetBundles.AssetBundleManager.SetSourceAssetBundleURL(assetBundleURL);
            //Manifestの読み込み
            {
                // The manifest is raw bundle bytes kept as a TextAsset under Resources; it is
                // opened as a bundle from memory, its AssetBundleManifest handed to the manager,
                // then the bundle unloaded with false so the extracted manifest object stays
                // usable.
                ResourceRequest reqRes = Resources.LoadAsync<TextAsset>("Manifest");
                yield return reqRes;
                AssetBundle bundle = AssetBundle.LoadFromMemory((reqRes.asset as TextAsset).bytes);
                AssetBundleRequest reqAsset = bundle.LoadAssetAsync("AssetBundleManifest", typeof(AssetBundleManifest));
                yield return reqAsset;
                AssetBundles.AssetBundleManager.AssetBundleManifestObject = reqAsset.asset as AssetBundleManifest;
                bundle.Unload(false);
            }
            //AssetBundleManager
            {
                var req = AssetBundles.AssetBundleManager.Initialize();
                // Initialize can return null, and then there is nothing to wait for.
                if (req != null) yield return req;
            }
            //Version
            {
                var req = AssetCache.LoadAssetAsyncNoCache("common", "Version", typeof(TextAsset));
                yield return AssetCache.WaitRequest(req);
                // The Version text must equal Application.version exactly, as an ordinary string
                // comparison; any difference, even a trailing newline, halts startup in the loop
                // below.
                if (Application.version != req.GetAsset<TextAsset>().text)
                {
                    messageWindow.PushSystem("データのバージョンエラー。アプリを終了しバージョンアップをしてください。");
                    while (true)
                    {
                        yield return new WaitForSeconds(1);
                    }
                }
            }
        }
        /// <summary>
        /// Each table is loaded by name from the common bundle, waited for, and built from the
        /// asset's bytes, one at a time in the order shown; ParamTable goes into static storage
        /// first, the rest into the static properties.
        /// </summary>
        private System.Collections.IEnumerator InitTables()
        {
            var req = AssetCache.LoadAssetAsyncNoCache("common", "ParamTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            ParamTable.ReadTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "MapObjectTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            mapObjectTable = new MapObjectTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "ItemTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            itemTable = new ItemTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "EquipTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            equipTable = new EquipTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "SkillTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            skillTable = new SkillTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "RecipeTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            recipeTable = new RecipeTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "ActionTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            actionTable = new ActionTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "ItemSetTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            itemSetTable = new ItemSetTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "DropTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            dropTable = new DropTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "LevelTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            levelTable = new LevelTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "SkillUpTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            skillUpTable = new SkillUpTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "MapTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            mapTable = new MapTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "CampTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            campTable = new CampTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "ShopTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            shopTable = new ShopTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "QuestTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            questTable = new QuestTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "HintTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            hintTable = new HintTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "WordTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            wordTable = new WordTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "ExchangeTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            exchangeTable = new ExchangeTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "ChargesTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            chargesTable = new ChargesTable(req.GetAsset<TextAsset>().bytes);

            req = AssetCache.LoadAssetAsyncNoCache("common", "ChallengeTable", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);
            challengeTable = new ChallengeTable(req.GetAsset<TextAsset>().bytes);
        }
        /// <summary>
        /// Capacities come from ParamTable, so this must follow InitTables; calling it again, as
        /// Reset does, points the static properties at new bag objects.
        /// </summary>
        private void InitBags()
        {
            itemBag = new ItemBag(ParamTable.ItemBagMax, ItemBag.Type.ItemBag);
            rareBag = new ItemBag(ParamTable.RareBagMax, ItemBag.Type.RareBag);
            itemBox = new ItemBag(ParamTable.ItemBoxMax, ItemBag.Type.ItemBox);
            skillBag = new SkillBag();
            recipeBag = new RecipeBag();
        }
        private System.Collections.IEnumerator LoadCommon()
        {
            // A missing common file resets to defaults without a message; any other error shows
            // one and also resets; in every case Deserialize then runs on whatever commonData
            // holds.
            yield return saveManager.LoadCommonFile();
            if (saveManager.error == SaveManager.Error.NoFile)
            {
                saveManager.commonData.Reset();
            }
            else if (saveManager.error != SaveManager.Error.None)
            {
                messageWindow.PushSystem("セーブリストの読み込みに失敗しました");
                saveManager.commonData.Reset();
            }
            saveManager.commonData.Deserialize();
        }

        public static void MoveMap()
        {
            // With a null target MoveFollowObject returns early each frame, so the camera stops
            // following until a new object is set.
            cameraController.SetFollowObject(null, false);
        }
        public static void Reset()
        {
            // Only per-run state is cleared: bags are rebuilt and the map backup IDs zeroed, while
            // tables and the save manager stay as loaded.
            instance.InitBags();
            mapBackupData.Clear();
        }
    }
}
