/*
 * Runs the title screen as a Carving.JobFlow queue stepped from Update. The queue waits for the
 * common objects, sets up the UI, camera and sound, fades in, and then reads taps. Each tap is
 * raycast into the scene, and the name of the nearest recognised object picks new game, continue,
 * load, privacy policy or a shift of the displayed hour. Each choice clears the queue and pushes
 * its next job. Coroutines that load data, scenes or text put Utility.JobWait in front and call
 * flow.PopFront when they finish. Every frame, Update also tints the camera background and the
 * light from an hourly table, blending by the minute.
 */
using RogueLive.Save;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RogueLive.Title
{
	public class TitleManager : MonoBehaviour
	{
        /// <summary>
        /// Look of one hour of the day: the camera background colour, the light colour, and dir,
        /// the light's X rotation in degrees.
        /// </summary>
        private struct HourData
        {
            public Color bg;
            public Color light;
            public float dir { get; set; } // 横の向き
        }

		[SerializeField] private Light lightSerialized;
        [SerializeField] private GameObject characterSettingWindow;
		[SerializeField] private TMPro.TMP_InputField playerName;
		[SerializeField] private TMPro.TMP_InputField playerNickname;
		[SerializeField] private ToggleGroup sexes;
        [SerializeField] private SaveWindow saveWindow;
        [SerializeField] private ScrollRect privacyPolicyWindow;

        private Carving.JobFlow flow;
        private Carving.TouchInput touch;
        /// <summary>
        /// Hours added to the real clock hour, kept in 0..23 by the AdvanceTime and ReturnTime
        /// taps.
        /// </summary>
        private int timeOffset;
        /// <summary>
        /// Reused buffer for RaycastNonAlloc; a tap that crosses more than eight colliders only
        /// reports eight of them.
        /// </summary>
        private RaycastHit[] hits;

        /// <summary>
        /// 24 entries indexed by hour of day, 0 to 23; Update blends each entry into the next.
        /// </summary>
        private static readonly HourData[] hours = new HourData[]
        {
            new HourData() { bg = new Color(0.0f, 0.0f, 0.0f), light = new Color(0.0f, 0.0f, 0.0f), dir = 0.0f },//00
            new HourData() { bg = new Color(0.0f, 0.0f, 0.0f), light = new Color(0.0f, 0.0f, 0.0f), dir = 0.0f },
            new HourData() { bg = new Color(0.0f, 0.0f, 0.0f), light = new Color(0.0f, 0.0f, 0.0f), dir = 190.0f },
            new HourData() { bg = new Color(0.0f, 0.0f, 0.0f), light = new Color(0.0f, 0.0f, 0.0f), dir = 180.0f },
            new HourData() { bg = new Color(0.0f, 0.0f, 0.0f), light = new Color(0.0f, 0.0f, 0.0f), dir = 170.0f },
            new HourData() { bg = new Color(0.97f, 0.63f, 0.51f), light = new Color(0.97f, 0.63f, 0.51f), dir = 160.0f },
            new HourData() { bg = new Color(0.97f, 0.63f, 0.51f), light = new Color(0.97f, 0.63f, 0.51f), dir = 150.0f },
            new HourData() { bg = new Color(0.0f, 0.4f, 0.55f), light = new Color(1.0f, 1.0f, 1.0f), dir = 140.0f },
            new HourData() { bg = new Color(0.0f, 0.4f, 0.55f), light = new Color(1.0f, 1.0f, 1.0f), dir = 130.0f },
            new HourData() { bg = new Color(0.0f, 0.4f, 0.55f), light = new Color(1.0f, 1.0f, 1.0f), dir = 120.0f },
            new HourData() { bg = new Color(0.0f, 0.35f, 0.59f), light = new Color(1.0f, 1.0f, 1.0f), dir = 110.0f },//10
            new HourData() { bg = new Color(0.0f, 0.35f, 0.59f), light = new Color(1.0f, 1.0f, 1.0f), dir = 100.0f },
            new HourData() { bg = new Color(0.0f, 0.35f, 0.59f), light = new Color(1.0f, 1.0f, 1.0f), dir = 90.0f },
            new HourData() { bg = new Color(0.0f, 0.35f, 0.59f), light = new Color(0.0f, 0.35f, 0.59f), dir = 80.0f },
            new HourData() { bg = new Color(0.0f, 0.35f, 0.59f), light = new Color(0.0f, 0.35f, 0.59f), dir = 70.0f },
            new HourData() { bg = new Color(0.0f, 0.3f, 0.5f), light = new Color(0.0f, 0.3f, 0.5f), dir = 60.0f },
            new HourData() { bg = new Color(0.0f, 0.3f, 0.5f), light = new Color(0.0f, 0.3f, 0.5f), dir = 50.0f },
            new HourData() { bg = new Color(0.71f, 0.15f, 0.18f), light = new Color(0.71f, 0.15f, 0.18f), dir = 40.0f },
            new HourData() { bg = new Color(0.71f, 0.15f, 0.18f), light = new Color(0.71f, 0.15f, 0.18f), dir = 30.0f },
            new HourData() { bg = new Color(0.0f, 0.0f, 0.0f), light = new Color(0.0f, 0.0f, 0.0f), dir = 20.0f },
            new HourData() { bg = new Color(0.0f, 0.0f, 0.0f), light = new Color(0.0f, 0.0f, 0.0f), dir = 10.0f },//20
            new HourData() { bg = new Color(0.0f, 0.0f, 0.0f), light = new Color(0.0f, 0.0f, 0.0f), dir = 0.0f },
            new HourData() { bg = new Color(0.0f, 0.0f, 0.0f), light = new Color(0.0f, 0.0f, 0.0f), dir = 0.0f },
            new HourData() { bg = new Color(0.0f, 0.0f, 0.0f), light = new Color(0.0f, 0.0f, 0.0f), dir = 0.0f },
        };

        private void Start()
		{
            CameraController.SetCanvasAspect(GameObject.Find("TitleCanvas").GetComponent<CanvasScaler>());

            touch = new Carving.TouchInput();

            hits = new RaycastHit[8];

            flow = new Carving.JobFlow(8);
			// The startup jobs run in this order, and each one relies on the one before it having
			// finished.
			flow.PushBack(new Carving.JobFlow.Job(JobWaitCommonObjects));
			flow.PushBack(new Carving.JobFlow.Job(JobInit));
            flow.PushBack(new Carving.JobFlow.Job(JobStartFade));
            flow.PushBack(new Carving.JobFlow.Job(JobWaitFade));
            flow.PushBack(new Carving.JobFlow.Job(JobInput));

            // レイキャストを遮っているアニメーションが終わるまでRayで遮る
            CommonObjects.effectDisplay.RaycastTarget = true;
        }

		private void Update()
		{
			// Lighting runs before the message-window check, so the sky keeps changing while input
			// is blocked.
			DateTime now = DateTime.Now;
			int hour = now.Hour;
			int min = now.Minute;

			// Example: 14:30 with an offset of 2 gives hour 16, so prev is hours[16], next is
			// hours[17] and t is 0.5. The background becomes (0.355, 0.225, 0.34) and dir becomes
			// 45. Because of the modulo, hour 23 blends into hours[0], and the largest sum, 23 +
			// 23, still indexes safely.
			hour = hour + timeOffset;
			var prev = hours[hour % hours.Length];
			var next = hours[(hour + 1) % hours.Length];
			CommonObjects.cameraController.mainCamera.backgroundColor = Color.Lerp(prev.bg, next.bg, min / 60.0f);
			lightSerialized.color = Color.Lerp(prev.light, next.light, min / 60.0f);
			// Only the X angle follows the table; Y and Z stay fixed at 90 degrees.
			lightSerialized.transform.rotation = Quaternion.Euler(Mathf.Lerp(prev.dir, next.dir, min / 60.0f), 90.0f, 90.0f);

            // メッセージウィンドウ表示中は操作を受け付けないようにする
            if (CommonObjects.messageWindow.operating) { return; }

			flow.Update();
		}

		/// <summary>
		/// Returns true until CommonObjects.init becomes true, in the same way JobWaitFade returns
		/// true while the fade runs.
		/// </summary>
		private bool JobWaitCommonObjects()
		{
			return !CommonObjects.init;
		}

		/// <summary>
		/// Runs once: it applies the sound volume, hides the in-game windows, resets the camera and
		/// hides the object named Trial. Returning false moves the queue on, as the other one-shot
		/// jobs do.
		/// </summary>
		private bool JobInit()
		{
            InitSoundVolume();

			CommonObjects.statusWindow.gameObject.SetActive(false);
			CommonObjects.bagWindow.gameObject.SetActive(false);
			CommonObjects.shortcut.gameObject.SetActive(false);

            CommonObjects.menuWindow.CloseMenu();
            CommonObjects.bagWindow.CloseBag();

            // カメラのデフォルトのポジション
            CommonObjects.cameraController.SetLookAtPosition(new Vector3(4.0f, 2.0f, 7.0f), true);
            CommonObjects.cameraController.cameraRotate = new Vector3(40.0f, 0.0f, 0.0f);
            CommonObjects.cameraController.CameraDistance = 8.0f;

            GameObject trial = GameObject.Find("Trial");
            trial.SetActive(false);

			return false;
		}

        /// <summary>
        /// Sets each SE-tagged AudioSource to the saved SE volume, scaled from 0..100 to 0..1 (80
        /// gives 0.8), and starts it playing.
        /// </summary>
        private void InitSoundVolume()
        {
            GameObject[] ses = GameObject.FindGameObjectsWithTag("SE");
            for (int i = 0, count = ses.Length; i < count; ++i)
            {
                var audio = ses[i].GetComponent<AudioSource>();
                audio.volume = CommonObjects.saveManager.commonData.settings.seVolume / 100.0f;
                audio.Play();
            }
        }


        private bool JobStartFade()
		{
            CommonObjects.effectDisplay.FadeIn(0.0f);
			return false;
		}

		private bool JobWaitFade()
		{
			if (CommonObjects.effectDisplay.FadeRunning())
			{
				return true;
			}
            // Removes the raycast blocker that Start turned on, so taps reach the scene only after
            // the fade-in.
            CommonObjects.effectDisplay.RaycastTarget = false;
			return false;
		}

		/// <summary>
		/// Always returns true, so input polling stays queued until a branch clears the queue and
		/// pushes something else.
		/// </summary>
		private bool JobInput()
		{
            if (touch.Update() == Carving.TouchInput.Result.Click)
            {
                Ray ray = CommonObjects.cameraController.mainCamera.ScreenPointToRay(touch.CurrentPos);
                int count = Physics.RaycastNonAlloc(ray, hits, CommonObjects.cameraController.mainCamera.farClipPlane, 1024);
                // Sorting nearest-first means the closest recognised name wins; hits with other
                // names are skipped.
                Array.Sort(hits, 0, count, Carving.Utility.RayDistanceComparer);

                for (int i = 0; i < count; ++i)
                {
                    string name = hits[i].transform.name;

                    if (name == "NewGame")
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);

                        CommonObjects.cameraController.enable = false;
                        // The camera stays disabled while the slot window is open; JobWaitSaveSlot
                        // then handles the choice.
                        saveWindow.OpenWindow(SaveWindow.Type.Save);

                        flow.Clear();
                        flow.PushBack(new Carving.JobFlow.Job(JobWaitSaveSlot));
                        return true;
                    }
                    else if (name == "Continue")
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);

                        // Continue loads the slot stored in commonData.currentSlot. JobStartToMap
                        // runs after LoadData pops the wait job and checks the result.
                        flow.Clear();
                        flow.PushBack(Utility.JobWait);
                        flow.PushBack(new Carving.JobFlow.Job(JobStartToMap));
                        StartCoroutine(LoadData());
                        return true;
                    }
                    else if (name == "LoadGame")
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);

                        CommonObjects.cameraController.enable = false;
                        saveWindow.OpenWindow(SaveWindow.Type.Load);

                        flow.Clear();
                        flow.PushBack(new Carving.JobFlow.Job(JobWaitLoadSlot));
                        return true;
                    }
                    else if (name == "PrivacyPolicy")
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);

                        // Blocks further taps until StartPrivacyPolicy has loaded the text and
                        // unblocks them.
                        CommonObjects.effectDisplay.RaycastTarget = true;

                        CommonObjects.cameraController.enable = false;
                        privacyPolicyWindow.gameObject.SetActive(true);

                        flow.Clear();
                        flow.PushBack(Utility.JobWait);
                        StartCoroutine(StartPrivacyPolicy());

                        return true;
                    }
                    else if (name == "AdvanceTime")
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);

                        // Step forward one hour; 23 wraps to 0.
                        timeOffset = (timeOffset + 1) % hours.Length;
                        return true;
                    }
                    else if (name == "ReturnTime")
                    {
                        CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);

                        // Adding hours.Length before the modulo keeps the result non-negative,
                        // since C# % keeps the sign: an offset of 0 becomes (0 + 24 - 1) % 24 =
                        // 23.
                        timeOffset = (timeOffset + hours.Length - 1) % hours.Length;
                        return true;
                    }
                }
            }
			return true;
		}

		/// <summary>
		/// Fades out and switches to map mode. It then points the map backup data at
		/// ParamTable.MapInit with camp 0 and entry 1, and loads that map's scene. The name is Map
		/// plus the id padded to four digits, so id 12 loads Map0012. PopFront then releases the
		/// queued wait.
		/// </summary>
		private IEnumerator NewGame()
		{
            CommonObjects.effectDisplay.FadeOut(0.0f);
            while (CommonObjects.effectDisplay.FadeRunning())
            {
                yield return null;
            }

            CommonObjects.MoveMap();
            CommonObjects.mapBackupData.mapID = ParamTable.MapInit;
            CommonObjects.mapBackupData.campID = 0;
            CommonObjects.mapBackupData.mapEntryID = 1;

            CommonObjects.saveManager.saveData.mapID = ParamTable.MapInit;

            MapTable.Param mapParam = CommonObjects.mapTable[CommonObjects.saveManager.saveData.mapID];
            var req = AssetCache.LoadLevelAsync(mapParam.bundle, string.Format("Map{0:d4}", mapParam.id), false);
            yield return AssetCache.WaitRequest(req);

            flow.PopFront();
        }

		/// <summary>
		/// Waits for the save manager to load the current slot, then pops the wait job so
		/// JobStartToMap can read saveManager.error.
		/// </summary>
		private IEnumerator LoadData()
		{
            yield return CommonObjects.saveManager.Load(CommonObjects.saveManager.commonData.currentSlot);

            flow.PopFront();
        }

        /// <summary>
        /// On success it reports the slot and starts Continue behind a wait job. On failure it
        /// shows one message for Illegal data and another for any other error, then returns to
        /// input.
        /// </summary>
        private bool JobStartToMap()
        {
            if (CommonObjects.saveManager.error == SaveManager.Error.None)
            {
                CommonObjects.messageWindow.PushSystem("No." + CommonObjects.saveManager.commonData.currentSlot + "のセーブデータを読み込みました");

                flow.Clear();
                flow.PushBack(Utility.JobWait);
                StartCoroutine(Continue());
            }
            else
            {
                if (CommonObjects.saveManager.error == SaveManager.Error.Illegal)
                {
                    CommonObjects.messageWindow.PushSystem("不正なデータです");
                }
                else
                {
                    CommonObjects.messageWindow.PushSystem("読み込みに失敗しました");
                }

                flow.Clear();
                flow.PushBack(new Carving.JobFlow.Job(JobInput));
            }

            return true;
        }

        /// <summary>
        /// Like NewGame, but the map comes from the loaded save, and so does the start point.
        /// </summary>
        private IEnumerator Continue()
        {
            CommonObjects.effectDisplay.FadeOut(0.0f);
            while (CommonObjects.effectDisplay.FadeRunning())
            {
                yield return null;
            }

            CommonObjects.MoveMap();

            // 拠点スタート
            if (CommonObjects.saveManager.saveData.startCamp)
            {
                CommonObjects.mapBackupData.mapEntryID = 0;
                CommonObjects.mapBackupData.campID = CommonObjects.saveManager.saveData.campID;
            }
            // マップスタート
            else
            {
                CommonObjects.mapBackupData.mapEntryID = CommonObjects.saveManager.saveData.mapEntryID;
                CommonObjects.mapBackupData.campID = 0;
            }

            MapTable.Param mapParam = CommonObjects.mapTable[CommonObjects.saveManager.saveData.mapID];
            CommonObjects.mapBackupData.mapID = mapParam.id;
            var req = AssetCache.LoadLevelAsync(mapParam.bundle, string.Format("Map{0:d4}", mapParam.id), false);
            yield return AssetCache.WaitRequest(req);

            flow.PopFront();
        }

        /// <summary>
        /// Polls the slot window. OK opens character setup with both names filled with
        /// ParamTable.NameInit, and holds the queue with JobWait until OnClickDecide or OnClickBack
        /// replaces it. Back returns to input. Any other result keeps polling.
        /// </summary>
        private bool JobWaitSaveSlot()
        {
            switch (saveWindow.UpdateWindow())
            {
                case SaveWindow.Decide.OK:
                    CommonObjects.cameraController.enable = false;

                    saveWindow.CloseWindow();
                    characterSettingWindow.SetActive(true);

                    playerName.text = ParamTable.NameInit;
                    playerNickname.text = ParamTable.NameInit;
                    flow.Clear();
                    flow.PushBack(Utility.JobWait);
                    break;

                case SaveWindow.Decide.Back:
                    CommonObjects.cameraController.enable = true;

                    saveWindow.CloseWindow();
                    flow.Clear();
                    flow.PushBack(new Carving.JobFlow.Job(JobInput));
                    break;
            }
            return true;
        }

        /// <summary>
        /// On OK this stores the chosen slot as current and runs the same load-then-JobStartToMap
        /// sequence as the Continue tap; Back returns to input.
        /// </summary>
        private bool JobWaitLoadSlot()
        {
            switch (saveWindow.UpdateWindow())
            {
                case SaveWindow.Decide.OK:
                    CommonObjects.cameraController.enable = true;

                    saveWindow.CloseWindow();
                    CommonObjects.saveManager.commonData.currentSlot = saveWindow.slot;

                    flow.Clear();
                    flow.PushBack(Utility.JobWait);
                    flow.PushBack(new Carving.JobFlow.Job(JobStartToMap));
                    StartCoroutine(LoadData());
                    break;

                case SaveWindow.Decide.Back:
                    CommonObjects.cameraController.enable = true;

                    saveWindow.CloseWindow();
                    flow.Clear();
                    flow.PushBack(new Carving.JobFlow.Job(JobInput));
                    break;
            }
            return true;
        }

		/// <summary>
		/// Called from the character setup window with the chosen challenge level. The checks run
		/// in order: name, nickname, then sex. Any failure shows a message and returns with the
		/// window still open and the queue still on JobWait.
		/// </summary>
		public void OnClickDecide(int level)
		{
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);

            if (playerName.text.Length == 0)
			{
                CommonObjects.messageWindow.PushSystem("不正な名前です");
                return;
            }

			if (playerNickname.text.Length == 0)
			{
                CommonObjects.messageWindow.PushSystem("不正なニックネームです");
                return;
            }

			string sexName = null;
			// Only the first active toggle is read; no active toggle leaves sexName null, which
			// falls to the error branch.
			foreach (var toggle in sexes.ActiveToggles())
			{
				sexName = toggle.name;
				break;
			}
			bool sex;
			if (sexName == "Male")
			{
				sex = true;
			}
			else if (sexName == "Female")
			{
				sex = false;
			}
			else
			{
                CommonObjects.messageWindow.PushSystem("性別を選んでください");
                return;
			}

			// The save manager is reset first, then the new slot and player fields are written
			// into it.
			CommonObjects.saveManager.Reset();
			CommonObjects.saveManager.commonData.currentSlot = saveWindow.slot;
			CommonObjects.saveManager.saveData.player.name = playerName.text;
			// The raw name is kept for display and a simplified one-line copy is stored beside it.
			// The nickname is stored only in its simplified form.
			CommonObjects.saveManager.saveData.player.simpleName = Utility.RichTextToSimpleOnelineText(playerName.text);
			CommonObjects.saveManager.saveData.player.nickname = Utility.RichTextToSimpleOnelineText(playerNickname.text);
			CommonObjects.saveManager.saveData.player.male = sex;
            CommonObjects.saveManager.saveData.challengeLevel = level;
            CommonObjects.Reset();
			characterSettingWindow.SetActive(false);
            CommonObjects.cameraController.enable = true;

			// The queue is held by JobWait until NewGame finishes loading the map and pops it.
			flow.Clear();
            flow.PushBack(Utility.JobWait);
			StartCoroutine(NewGame());
		}

		/// <summary>
		/// Cancels character setup and returns to tap input with the camera re-enabled.
		/// </summary>
		public void OnClickBack()
		{
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
            characterSettingWindow.SetActive(false);
            CommonObjects.cameraController.enable = true;
            flow.Clear();
			flow.PushBack(new Carving.JobFlow.Job(JobInput));
		}

		public void OnClickSexInput()
		{
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
        }

        /// <summary>
        /// Closes the policy window, re-enables the camera and returns to tap input.
        /// </summary>
        public void OnClickPrivacyPolicy()
        {
            CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);

            CommonObjects.cameraController.enable = true;
            privacyPolicyWindow.gameObject.SetActive(false);

            flow.Clear();
            flow.PushBack(new Carving.JobFlow.Job(JobInput));
        }

        /// <summary>
        /// Loads the PrivacyPolicy text asset from the events bundle and writes it into the first
        /// TextMeshProUGUI under the window. Only then does it pop the wait job and unblock
        /// raycasts, so taps cannot close the window before the text is set.
        /// </summary>
        private IEnumerator StartPrivacyPolicy()
        {
            var req = AssetCache.LoadAssetAsync("events", "PrivacyPolicy", typeof(TextAsset));
            yield return AssetCache.WaitRequest(req);

            var text = privacyPolicyWindow.gameObject.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            text.SetText(req.GetAsset<TextAsset>().text);

            flow.PopFront();
            CommonObjects.effectDisplay.RaycastTarget = false;
        }
    }
}
