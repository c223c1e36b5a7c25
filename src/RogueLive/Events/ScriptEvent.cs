/*
 * Runs an event's Lua script as a coroutine and turns each of its yields into game actions. The
 * constructor compiles the script and shares a ScriptCommand with Lua under the name "event".
 * Start creates a fresh coroutine and fills the supplied JobFlow with a wait job, a first resume
 * and a per-frame update job. When the script suspends, JobUpdateScript reads the command the
 * script left in ScriptCommand. It then either polls a condition on every frame, or pushes
 * Utility.JobWait to the front of the flow and starts a Unity coroutine. Each such coroutine ends
 * by popping that wait job and resuming the script, sometimes handing it a result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using AssetBundles;
using MoonSharp.Interpreter;
using Carving;
using RogueLive.Save;

namespace RogueLive.Events
{
	/// <summary>
	/// One instance runs one script at a time; LoadScript and SubScript create a separate instance
	/// with its own JobFlow for the nested script.
	/// </summary>
	public class ScriptEvent : EventBase
	{
		/// <summary>
		/// CompileCoroutine runs once in the constructor, and CreateCoroutine runs again on every
		/// Start.
		/// </summary>
		readonly LuaManager script;
		/// <summary>
		/// The job queue this event drives, supplied by Start: the owner's motherFlow for a
		/// top-level event, or a private JobFlow(4) for a nested one.
		/// </summary>
		JobFlow flow;

		/// <summary>
		/// The script writes a command and its arguments here before yielding, and the C# side
		/// reads them after the yield.
		/// </summary>
		ScriptCommand scriptCommand;
		/// <summary>
		/// Seconds left before the next command is handled, set from a numeric yield value.
		/// </summary>
		float time;
		/// <summary>
		/// Last value returned by the coroutine; a nested script hands this to its parent's Resume.
		/// </summary>
		DynValue result;

		/// <summary>
		/// Takes the script text from param.PopScriptFile; the private overload receives text
		/// directly for nested scripts.
		/// </summary>
		public ScriptEvent(EventParam param, MapObject obj) :
			this(param, obj, param.PopScriptFile()) { }

		ScriptEvent(EventParam param, MapObject obj, string text) :
			base(param, obj)
		{
			try
			{
				script = new LuaManager();
				// Start reads this command object back through Export("event") rather than keeping
				// the reference made here.
				script.Import("event", new ScriptCommand());
				script.CompileCoroutine(text);
			}
			catch (Exception) { }
		}

		public override MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate)
		{
			// Uses the owning object's motherFlow, or the trigger object's when this event has no
			// owner object.
			return Start(triggerObj, activate, (obj ?? triggerObj).motherFlow);
		}

		MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate, JobFlow flow)
		{
			// A non-null triggerObj marks this instance as already running, so a second trigger is
			// ignored.
			if (this.triggerObj != null)
			{
				return MapObjectController.Decide.None;
			}

			base.Start(triggerObj, activate);

			try
			{
				// A new coroutine on each run means every trigger starts the script from its
				// beginning.
				script.CreateCoroutine();
			}
			catch (Exception) { }

			this.flow = flow;
			scriptCommand = script.Export<ScriptCommand>("event");
			// Gives the script its context before its first line runs, since the first Resume
			// happens only in JobStartScript.
			scriptCommand.StartEvent(obj, triggerObj, param, eventData, activate);

			// Order matters: finish waiting on the action in progress, run the script once up to
			// its first yield, then poll it every frame.
			this.flow.Clear();
			this.flow.PushBack(JobWaitAction);
			this.flow.PushBack(JobStartScript);
			this.flow.PushBack(JobUpdateScript);

			return MapObjectController.Decide.ZeroStepEvent;
		}

		/// <summary>
		/// Clears the previous command first, so a yield that sets no command falls to the default
		/// case and resumes again. The args become the values the Lua yield returns.
		/// </summary>
		void Resume(params object[] args)
		{
			try
			{
				scriptCommand.ClearCommand();
				result = script.Resume(args);
				// A numeric yield is a delay in seconds: yielding 1.5 makes JobUpdateScript skip
				// dispatch until 1.5 s of frame time has passed. Any other yield sets the delay to
				// 0.
				time = result.Type == DataType.Number ?
					(float)result.Number : 0.0f;
			}
			catch (Exception) { }
		}

		bool JobStartScript()
		{
			Resume();
			// Returns false so this job runs once, unlike JobUpdateScript, which returns true on
			// every other path.
			return false;
		}

		bool JobUpdateScript()
		{
			// When the script has returned, the queue is emptied before StartNext so nothing of
			// this event remains queued.
			if (script.Finished())
			{
				flow.Clear();
				StartNext();
				return true;
			}

			// The countdown subtracts whole frame times, so the delay can overshoot by up to one
			// frame.
			if (time > 0.0f)
			{
				time -= Time.deltaTime;
				return true;
			}

			if (script.Suspended())
			{
				// Message, Select, Shop, Camera, Fade and Wait are checked again on each frame and
				// resume only when their condition holds. The other cases put Utility.JobWait
				// ahead of this job and start a coroutine that must pop that job exactly once
				// before resuming.
				switch (scriptCommand.command)
				{
				case ScriptCommand.Command.Message:
					CommandMessage();
					break;

				case ScriptCommand.Command.Move:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(CommandMove());
					break;

				case ScriptCommand.Command.Slide:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(CommandSlide());
					break;

				case ScriptCommand.Command.Select:
					CommandSelect();
					break;

				case ScriptCommand.Command.Shop:
					CommandShop();
					break;

				case ScriptCommand.Command.Item:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(GetItem());
					break;

				case ScriptCommand.Command.Spawn:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(Spawn(scriptCommand.spawnType));
					break;

				case ScriptCommand.Command.PlayBGM:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(PlayBGM(scriptCommand.text));
					break;

				case ScriptCommand.Command.PlaySE:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(PlaySE(scriptCommand.text));
					break;

				case ScriptCommand.Command.LoadScript:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(LoadScript(scriptCommand.text));
					break;

				case ScriptCommand.Command.SubScript:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(SubScript());
					break;

				case ScriptCommand.Command.Camera:
					// While the camera still runs, nothing happens and the case is checked again
					// next frame.
					if (!CommonObjects.cameraController.Running)
						Resume();
					break;

				case ScriptCommand.Command.MoveMap:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(MoveMap(scriptCommand.id, scriptCommand.marker));
					break;

				case ScriptCommand.Command.Fade:
					if (!CommonObjects.effectDisplay.FadeRunning())
						Resume();
					break;

				case ScriptCommand.Command.Change:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(ChangeObject(scriptCommand.id));
					break;

				case ScriptCommand.Command.Wait:
					WaitObject();
					break;

				case ScriptCommand.Command.CompleteQuest:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(CompleteQuest());
					break;

				case ScriptCommand.Command.TalkScript:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(TalkScript());
					break;

				case ScriptCommand.Command.EnemyScript:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(EnemyScript());
					break;

				case ScriptCommand.Command.ActionScript:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(ActionScript());
					break;

				case ScriptCommand.Command.ParticleToObj:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(ParticleToObj());
					break;

				case ScriptCommand.Command.ParticleToMarker:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(ParticleToMarker());
					break;

				case ScriptCommand.Command.Exchange:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(Exchange());
					break;

				case ScriptCommand.Command.DropSet:
					flow.PushFront(Utility.JobWait);
					GameManager.CallStartCoroutine(DropSet());
					break;

				// Commands with no handling of their own, including a cleared command, resume at
				// once.
				default:
					Resume();
					break;
				}
			}

			return true;
		}

		/// <summary>
		/// Waits while the large message window is open or a touch is still awaited; otherwise the
		/// script resumes.
		/// </summary>
		void CommandMessage()
		{
			if (CommonObjects.messageWindow.large)
				return;

			if (!GameManager.WaitTouch)
				Resume();
		}

		/// <summary>
		/// Advances every listed character one route step at a time, waiting until all their action
		/// and sub-action flows are idle before the next step, and repeats until no route is still
		/// moving. Entries are used as CharacterObject. ForceMoving stays true until after the
		/// final Resume, so the script runs with it still set until its next yield.
		/// </summary>
		IEnumerator CommandMove()
		{
			GameManager.Event.ForceMoving = true;

			while (true)
			{
				var running = false;

				for (int i = 0, imax = scriptCommand.objList.Count; i < imax; i++)
				{
					var obj = scriptCommand.objList[i];
					if ((obj as CharacterObject).RouteMoving())
					{
						(obj as CharacterObject).ForceMoveNextRoute();
						running = true;
					}
				}

				if (!running)
					break;

				while (true)
				{
					running = false;
					for (int i = 0, imax = scriptCommand.objList.Count; i < imax; i++)
					{
						var obj = scriptCommand.objList[i];
						if (obj.actionFlow.Running() ||
							obj.subActionFlow.Running())
						{
							running = true;
						}
					}

					// Draw distances are refreshed on every frame of movement so visibility
					// follows the moving objects.
					GameManager.Map.ForEachMapObjects(x => x.SetDrawDistance());

					if (!running)
						break;

					yield return null;
				}
			}

			// Re-seats each object at its current position and direction once movement has ended.
			for (int i = scriptCommand.objList.Count - 1; i >= 0; i--)
			{
				var obj = scriptCommand.objList[i];
				GameManager.Map.ForceMove(obj, obj.pos, obj.pos, obj.dir);
			}

			// Clearing the list keeps the next command from acting on these objects again.
			scriptCommand.objList.Clear();

			flow.PopFront();
			Resume();

			GameManager.Event.ForceMoving = false;
		}

		/// <summary>
		/// Unlike CommandMove, starts no route steps; it only waits for the listed objects' action
		/// flows (not subActionFlow) to stop.
		/// </summary>
		IEnumerator CommandSlide()
		{
			while (true)
			{
				var running = false;

				for (int i = 0, imax = scriptCommand.objList.Count; i < imax; i++)
				{
					var obj = scriptCommand.objList[i];
					if (obj.actionFlow.Running())
					{
						running = true;
					}
				}

				GameManager.Map.ForEachMapObjects(x => x.SetDrawDistance());

				if (!running)
					break;

				yield return null;
			}

			for (int i = scriptCommand.objList.Count - 1; i >= 0; i--)
			{
				var obj = scriptCommand.objList[i];
				GameManager.Map.ForceMove(obj, obj.pos, obj.pos, obj.dir);
			}

			scriptCommand.objList.Clear();

			flow.PopFront();
			Resume();
		}

		void CommandSelect()
		{
			// UpdateWindow gives a negative value until a choice is touched; a touched index of 2
			// resumes the script with 2 as its yield result.
			var touch = CommonObjects.choicesSelecter.UpdateWindow();
			if (touch < 0)
				return;

			CommonObjects.soundManager.PlaySE(SoundManager.SE.Click);
			CommonObjects.choicesSelecter.CloseWindow();
			Resume(touch);
		}

		void CommandShop()
		{
			// Resumes only when the bag window reports a click, closing the menu and the bag
			// first.
			if (CommonObjects.bagWindow.Click())
			{
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Walk);
				CommonObjects.menuWindow.CloseMenu();
				CommonObjects.bagWindow.CloseBag();
				Resume();
			}
		}

		/// <summary>
		/// Grants scriptCommand.num of item scriptCommand.id to triggerObj with the Save flag,
		/// using separate messages for the bag, the valuables bag and a drop, then holds until the
		/// message is acknowledged.
		/// </summary>
		IEnumerator GetItem()
		{
			var state = new MapObjectState
			{
				id = scriptCommand.id,
				flag = MapObjectState.Flag.Save,
				step = CommonObjects.Step,
			};

			yield return Utility.GetItem(
				state, scriptCommand.num, triggerObj,
				(name, num) => CommonObjects.messageWindow.PushPlayer(name + "を" + num + "個かばんに入れた"),
				(name, num) => CommonObjects.messageWindow.PushPlayer(name + "を" + num + "個貴重品袋に入れた"),
				name => CommonObjects.messageWindow.Push(name + "を落とした")
			);
			GameManager.StartWaitMessage(MessageWindow.Type.Normal);

			while (GameManager.WaitTouch)
				yield return null;

			flow.PopFront();
			Resume();
		}

		IEnumerator Spawn(ScriptCommand.SpawnType spawnType)
		{
			var param = this.param;
			// A non-zero marker means spawn at the Marker event whose first parameter equals it; 0
			// means spawn at this event's own position.
			if (scriptCommand.marker != 0)
			{
				param = GameManager.Event.SearchEvent(x =>
					x.type == Events.Type.Marker && (int)x.GetParam(0) == scriptCommand.marker);
			}

			var mapObjectParam = CommonObjects.mapObjectTable[scriptCommand.id];
			var state = new MapObjectState
			{
				id = scriptCommand.id,
				step = CommonObjects.Step,
				flag = scriptCommand.flag,
			};

			var req = AssetCache.LoadAssetAsync("prefabs", mapObjectParam.resource, typeof(GameObject));
			// The prefab must finish loading before the object can be created.
			yield return AssetCache.WaitRequest(req);

			var obj = GameManager.Map.InstantiateMapObject(state, param.info.pos, param.info.dir, req.GetAsset<GameObject>());

			var succeed = false;
			// succeed goes back to the script. Round uses MoveRoundOrDestroy's result. Empty
			// places the object on the node box in front only when CheckExist returns true and
			// destroys it otherwise. Force always places it. Any other type leaves succeed false
			// without placing anything.
			switch (spawnType)
			{
			case ScriptCommand.SpawnType.Round:
				succeed = GameManager.Map.MoveRoundOrDestroy(obj, obj.dir);
				break;

			case ScriptCommand.SpawnType.Empty:
				var box = obj.GetForwardBox();
				if (GameManager.Map.CheckExist(obj, obj.pos, box))
				{
					GameManager.Map.SetMapObjectToNode(obj, obj.pos, box);
					succeed = true;
				}
				else
				{
					obj.Destroy();
					succeed = false;
				}
				break;

			case ScriptCommand.SpawnType.Force:
				GameManager.Map.ForceMove(obj, obj.pos, obj.pos, obj.dir);
				succeed = true;
				break;
			}

			// The label and draw distance are set whichever branch ran.
			obj.info.label = scriptCommand.num;
			obj.SetDrawDistance();

			// A null or empty text pushes no message.
			if (scriptCommand.text != null && scriptCommand.text.Length > 0)
				CommonObjects.messageWindow.Push(Utility.ReplaceTagText(scriptCommand.text));

			flow.PopFront();
			Resume(succeed);
		}

		IEnumerator PlayBGM(string sound)
		{
			yield return CommonObjects.soundManager.PlayBGMAsync(sound);

			flow.PopFront();
			Resume();
		}

		IEnumerator PlaySE(string sound)
		{
			yield return CommonObjects.soundManager.PlaySEAsync(sound);

			flow.PopFront();
			Resume();
		}

		IEnumerator LoadScript(string scriptFile)
		{
			var req = AssetCache.LoadAssetAsync("events", scriptFile, typeof(TextAsset));
			yield return AssetCache.WaitRequest(req);

			// The nested script runs in its own instance with a JobFlow(4) that this coroutine
			// steps once per frame. When it finishes, its last result becomes the value the
			// parent's yield returns.
			var script = new ScriptEvent(param, obj, req.GetAsset<TextAsset>().text);
			script.Start(triggerObj, scriptCommand.activate, new JobFlow(4));
			while (script.flow.Update())
				yield return null;

			flow.PopFront();
			Resume(script.result);
		}

		IEnumerator SubScript()
		{
			// Same as LoadScript, but uses the subscript text held on param and loads no asset.
			var script = new ScriptEvent(param, obj, param.subScriptFile.text);
			script.Start(triggerObj, scriptCommand.activate, new JobFlow(4));
			while (script.flow.Update())
				yield return null;

			flow.PopFront();
			Resume(script.result);
		}

		IEnumerator MoveMap(int mapID, int mapEntry)
		{
			// Messages are flushed and the current action is finished before the player's state is
			// adjusted for leaving.
			GameManager.FlushMessage();

			while (JobWaitAction())
				yield return null;

			if (GameManager.Player.CheckPutInBagItem())
				GameManager.Player.PutInBagItem();

			Utility.DropLiftedObject(GameManager.Player.liftUpObject, false);
			// The destination map and entry are recorded in the backup data before the map-out
			// events run.
			CommonObjects.mapBackupData.mapID = mapID;
			CommonObjects.mapBackupData.mapEntryID = mapEntry;

			//マップアウトイベントの終了を待てるよう、その間は待ちとスクリプトの更新を外す
			flow.Clear();
			yield return GameManager.Event.ActivateEvent(ActivateFlag.MapOut);
			flow.PushBack(Utility.JobWait);
			// Clear removed the JobWait pushed by the dispatcher, so a new one goes first. The
			// flow is again [JobWait, JobUpdateScript], and the PopFront at the end removes this
			// one.
			flow.PushBack(JobUpdateScript);

			CommonObjects.saveManager.saveData.mapEntryID = mapEntry;
			CommonObjects.saveManager.saveData.startCamp = false;
			// The save happens before the level load. The map change below goes ahead whatever the
			// save outcome, which is only reported in a system message.
			CommonObjects.saveManager.Serialize(mapID);
			yield return CommonObjects.saveManager.Save(CommonObjects.saveManager.commonData.currentSlot);

			// Common data is saved only after the slot save succeeds.
			if (CommonObjects.saveManager.error == SaveManager.Error.None)
			{
				yield return CommonObjects.saveManager.SaveCommon();
				if (CommonObjects.saveManager.error == SaveManager.Error.None)
				{
					CommonObjects.messageWindow.PushSystem(
						"No." + CommonObjects.saveManager.commonData.currentSlot +
						"にセーブをしました"
					);
				}
				else
				{
					CommonObjects.messageWindow.PushSystem(
						"共通データのセーブに失敗しました"
					);
				}
			}
			else
			{
				CommonObjects.messageWindow.PushSystem(
					"No." + CommonObjects.saveManager.commonData.currentSlot +
					"のセーブに失敗しました"
				);
			}

			CommonObjects.MoveMap();

			var mapParam = CommonObjects.mapTable[mapID];
			// Level names pad the id to four digits: id 7 loads "Map0007" from the map's bundle.
			var req = AssetCache.LoadLevelAsync(mapParam.bundle, string.Format("Map{0:d4}", mapParam.id), false);
			yield return AssetCache.WaitRequest(req);

			flow.PopFront();
			Resume();
		}

		IEnumerator ChangeObject(int id)
		{
			// Objects change one at a time, and each change finishes before the next one starts.
			for (int i = 0, imax = scriptCommand.objList.Count; i < imax; i++)
			{
				yield return Utility.ChangeObject(scriptCommand.objList[i], id);
			}

			scriptCommand.objList.Clear();

			flow.PopFront();
			Resume();
		}

		/// <summary>
		/// Returns without resuming while any listed object has an action, sub-action or effect
		/// flow running. An empty list resumes at once.
		/// </summary>
		void WaitObject()
		{
			for (int i = 0, imax = scriptCommand.objList.Count; i < imax; i++)
			{
				var obj = scriptCommand.objList[i];
				if (obj.actionFlow.Running() ||
					obj.subActionFlow.Running() ||
					obj.effectFlow.Running())
					return;
			}

			scriptCommand.objList.Clear();
			Resume();
		}

		/// <summary>
		/// After a wait on the message already shown, rewards are given in a fixed order: drop
		/// items, a learned recipe or skill, experience, then money. Each reward is followed by a
		/// wait for the player's touch.
		/// </summary>
		IEnumerator CompleteQuest()
		{
			GameManager.StartWaitMessage(MessageWindow.Type.Normal);
			while (GameManager.WaitTouch)
				yield return null;

			var questParam = CommonObjects.questTable[scriptCommand.id];
			// All itemMax slots are checked, and invalid slots are skipped.
			for (int i = 0; i < QuestTable.itemMax; i++)
			{
				var item = questParam.GetDropItem(i);
				if (item.Valid())
				{
					var state = new MapObjectState
					{
						id = item.id,
						step = CommonObjects.Step,
						flag = MapObjectState.Flag.Save,
					};

					yield return Utility.GetItem(
						state, item.num, triggerObj,
						(name, num) => CommonObjects.messageWindow.PushPlayer(name + "を" + num + "個かばんに入れた"),
						(name, num) => CommonObjects.messageWindow.PushPlayer(name + "を" + num + "個貴重品袋に入れた"),
						name => CommonObjects.messageWindow.Push(name + "を落とした")
					);
					GameManager.StartWaitMessage(MessageWindow.Type.Normal);

					while (GameManager.WaitTouch)
						yield return null;
				}
			}

			if (questParam.learnData.learnID > 0)
			{
				// A non-zero recipe marks the learn entry as a recipe; otherwise it is a skill
				// learned at skillLevel.
				if (questParam.learnData.recipe != 0)
					Utility.PushRecipe(questParam.learnData.learnID);
				else
					Utility.PushSkill(questParam.learnData.learnID, questParam.learnData.skillLevel);

				GameManager.StartWaitMessage(MessageWindow.Type.Normal);
				while (GameManager.WaitTouch)
					yield return null;
			}

			if (questParam.exp > 0)
			{
				Utility.GetExp(questParam.exp);
				while (GameManager.WaitTouch)
					yield return null;
			}

			if (questParam.money > 0)
			{
				// Money is added both to the player's save data and to the running total in
				// Records.
				CommonObjects.saveManager.saveData.player.Money += questParam.money;
				CommonObjects.Records.TotalMoney += questParam.money;

				CommonObjects.messageWindow.PushPlayer(questParam.money + "CB手に入れた");
				GameManager.StartWaitMessage(MessageWindow.Type.Normal);
				while (GameManager.WaitTouch)
					yield return null;
			}

			flow.PopFront();
			Resume();
		}

		IEnumerator TalkScript()
		{
			// Loads the named event script and sets it as the talk script of each listed object,
			// with scriptCommand.num. A non-zero marker reuses each object's existing eventInfo
			// and passes true. A zero marker calls InitEvent first and passes false.
			var req = AssetCache.LoadAssetAsync("events", scriptCommand.text, typeof(TextAsset));
			yield return AssetCache.WaitRequest(req);

			for (int i = 0, imax = scriptCommand.objList.Count; i < imax; i++)
			{
				var obj = scriptCommand.objList[i];
				if (scriptCommand.marker != 0)
				{
					obj.eventInfo.InitTalk(obj, scriptCommand.num, req.GetAsset<TextAsset>(), true);
				}
				else
				{
					var eventInfo = obj.InitEvent();
					eventInfo.InitTalk(obj, scriptCommand.num, req.GetAsset<TextAsset>(), false);
				}
			}

			scriptCommand.objList.Clear();

			flow.PopFront();
			Resume();
		}

		/// <summary>
		/// Same flow as TalkScript, but installs an enemy script instead.
		/// </summary>
		IEnumerator EnemyScript()
		{
			var req = AssetCache.LoadAssetAsync("events", scriptCommand.text, typeof(TextAsset));
			yield return AssetCache.WaitRequest(req);

			for (int i = 0, imax = scriptCommand.objList.Count; i < imax; i++)
			{
				var obj = scriptCommand.objList[i];
				if (scriptCommand.marker != 0)
				{
					obj.eventInfo.InitEnemy(obj, scriptCommand.num, req.GetAsset<TextAsset>(), true);
				}
				else
				{
					var eventInfo = obj.InitEvent();
					eventInfo.InitEnemy(obj, scriptCommand.num, req.GetAsset<TextAsset>(), false);
				}
			}

			scriptCommand.objList.Clear();

			flow.PopFront();
			Resume();
		}

		/// <summary>
		/// Same flow as TalkScript for an action script, without scriptCommand.num.
		/// </summary>
		IEnumerator ActionScript()
		{
			var req = AssetCache.LoadAssetAsync("events", scriptCommand.text, typeof(TextAsset));
			yield return AssetCache.WaitRequest(req);

			for (int i = 0, imax = scriptCommand.objList.Count; i < imax; i++)
			{
				var obj = scriptCommand.objList[i];
				if (scriptCommand.marker != 0)
				{
					obj.eventInfo.InitAction(obj, req.GetAsset<TextAsset>(), true);
				}
				else
				{
					var eventInfo = obj.InitEvent();
					eventInfo.InitAction(obj, req.GetAsset<TextAsset>(), false);
				}
			}

			scriptCommand.objList.Clear();

			flow.PopFront();
			Resume();
		}

		IEnumerator ParticleToObj()
		{
			// text is first matched against the names of ParticleManager.Type. A match plays
			// through the particle manager; anything else is loaded as a prefab of that name.
			var particles = System.Enum.GetValues(typeof(ParticleManager.Type)) as ParticleManager.Type[];
			var index = Array.FindIndex(particles, x => x.ToString() == scriptCommand.text);

			if (index >= 0)
			{
				for (int i = 0, imax = scriptCommand.objList.Count; i < imax; i++)
				{
					var obj = scriptCommand.objList[i];
					CommonObjects.particleManager.Play(
						obj.pos.ToWorldPosition(), particles[index]
					);
				}
			}
			else
			{
				var req = AssetCache.LoadAssetAsync("prefabs", scriptCommand.text, typeof(GameObject));
				yield return AssetCache.WaitRequest(req);

				var prefab = req.GetAsset<GameObject>();

				for (int i = 0, imax = scriptCommand.objList.Count; i < imax; i++)
				{
					var obj = scriptCommand.objList[i];
					var work = UnityEngine.Object.Instantiate(prefab);
					work.transform.position = obj.pos.ToWorldPosition();
					work.tag = "Particle";
					var particle = work.GetComponent<ParticleSystem>();
					var main = particle.main;
					// Destroy as the stop action makes each instance remove itself when its
					// particles end.
					main.stopAction = ParticleSystemStopAction.Destroy;
					particle.Play();
				}
			}

			scriptCommand.objList.Clear();

			flow.PopFront();
			Resume();
		}

		IEnumerator ParticleToMarker()
		{
			var param = GameManager.Event.SearchEvent(x =>
				x.type == Events.Type.Marker && (int)x.GetParam(0) == scriptCommand.marker);

			// With no matching marker the command is skipped: the wait job is popped and the
			// script resumed right away.
			if (param == null)
			{
				flow.PopFront();
				Resume();
				yield break;
			}

			var particles = System.Enum.GetValues(typeof(ParticleManager.Type)) as ParticleManager.Type[];
			var index = Array.FindIndex(particles, x => x.ToString() == scriptCommand.text);

			if (index >= 0)
			{
				CommonObjects.particleManager.Play(
					param.info.pos.ToWorldPosition(), particles[index]
				);
			}
			else
			{
				var req = AssetCache.LoadAssetAsync("prefabs", scriptCommand.text, typeof(GameObject));
				yield return AssetCache.WaitRequest(req);

				var prefab = req.GetAsset<GameObject>();

				var work = UnityEngine.Object.Instantiate(prefab);
				work.transform.position = param.info.pos.ToWorldPosition();
				work.tag = "Particle";
				var particle = work.GetComponent<ParticleSystem>();
				var main = particle.main;
				main.stopAction = ParticleSystemStopAction.Destroy;
				particle.Play();
			}

			flow.PopFront();
			Resume();
		}

		/// <summary>
		/// Takes the equipment in triggerObj and, if it is accepted, destroys it and hands out the
		/// exchangeTable rewards. The rewards depend on triggerObj.ID, scriptCommand.id and the
		/// item's level, and appear at the marker or event position.
		/// </summary>
		IEnumerator Exchange()
		{
			var param = this.param;
			if (scriptCommand.marker != 0)
			{
				param = GameManager.Event.SearchEvent(x =>
					x.type == Events.Type.Marker && (int)x.GetParam(0) == scriptCommand.marker);
			}

			yield return new WaitForSeconds(0.2f);

			var itemParam = CommonObjects.itemTable[triggerObj.ID];
			// Only equipment with stack 0 and power at PowerMax is accepted. Anything else, or an
			// ID with no item entry, plays the miss feedback and nothing is taken.
			if (itemParam == null ||
				!itemParam[ItemTable.Flag.Equip] ||
				itemParam.stack != 0 ||
				triggerObj.info.state.power < ParamTable.PowerMax)
			{
				CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
				CommonObjects.particleManager.Play(param.info.pos.ToWorldPosition(), ParticleManager.Type.Miss);
				CommonObjects.messageWindow.Push("愛用度が最大の装備品ではない");
			}
			else
			{
				var itemList = CommonObjects.exchangeTable.GetItems(
					triggerObj.ID, scriptCommand.id, triggerObj.Level, out var now, out var max, out var name);
				// A null list means the limit is reached. now, max and name fill the message in
				// both branches.
				if (itemList == null)
				{
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Miss);
					CommonObjects.particleManager.Play(param.info.pos.ToWorldPosition(), ParticleManager.Type.Miss);
					CommonObjects.messageWindow.Push("これ以上愛用品を納められない " + name + ":" + now + "/" + max);
				}
				else
				{
					CommonObjects.soundManager.PlaySE(SoundManager.SE.Fire);
					CommonObjects.particleManager.Play(param.info.pos.ToWorldPosition(), ParticleManager.Type.Fire);
					triggerObj.DestroyAndRemoveMap();
					CommonObjects.messageWindow.Push("愛用品を納めた " + name + ":" + now + "/" + max);

					yield return new WaitForSeconds(0.5f);

					// Rewards come 0.5 s apart after an initial 0.5 s. An entry with id 0 or less
					// still plays the success sound and particle but grants nothing.
					for (int i = 0, imax = itemList.Count; i < imax; i++)
					{
						yield return new WaitForSeconds(0.5f);

						CommonObjects.soundManager.PlaySE(SoundManager.SE.Succeed);
						CommonObjects.particleManager.Play(param.info.pos.ToWorldPosition(), ParticleManager.Type.Succeed);

						var item = itemList[i];
						if (item.id <= 0)
							continue;

						switch (item.type)
						{
						case ExchangeTable.Type.Item:
							var mapObjectParam = CommonObjects.mapObjectTable[item.id];
							var state = new MapObjectState
							{
								id = item.id,
								step = CommonObjects.Step,
								flag = MapObjectState.Flag.Save,
							};
							var req = AssetCache.LoadAssetAsync("prefabs", mapObjectParam.resource, typeof(GameObject));
							yield return AssetCache.WaitRequest(req);

							// Item rewards spawn item.num separate objects at the position, each
							// with its own message; num 3 gives three objects and three messages.
							for (int j = 0, jmax = item.num; j < jmax; j++)
							{
								var obj = GameManager.Map.InstantiateMapObject(state, param.info.pos, param.info.dir, req.GetAsset<GameObject>());
								GameManager.Map.ForceMove(obj, obj.pos, obj.pos, obj.dir);
								obj.SetDrawDistance();
								CommonObjects.messageWindow.Push(mapObjectParam.Name + "を手に入れた");
							}
							break;

						case ExchangeTable.Type.Skill:
							Utility.PushSkill(item.id, item.num);
							GameManager.StartWaitMessage(MessageWindow.Type.Normal);
							while (GameManager.WaitTouch)
								yield return null;
							break;

						case ExchangeTable.Type.Recipe:
							Utility.PushRecipe(item.id);
							GameManager.StartWaitMessage(MessageWindow.Type.Normal);
							while (GameManager.WaitTouch)
								yield return null;
							break;
						}
					}
				}
			}

			flow.PopFront();
			Resume();
		}

		IEnumerator DropSet()
		{
			var param = this.param;
			if (scriptCommand.marker != 0)
			{
				param = GameManager.Event.SearchEvent(x =>
					x.type == Events.Type.Marker && (int)x.GetParam(0) == scriptCommand.marker);
			}

			// text must hold a number that float.Parse accepts; it becomes the fourth argument of
			// DropItemSet.
			var req = CommonObjects.itemSetTable.DropItemSet(
				scriptCommand.id, param.info.pos, param.info.dir, float.Parse(scriptCommand.text), true);
			// Yielding the enumerator runs DropItemSet as a nested coroutine; its Current is then
			// read as the dropped MapObject.
			yield return req;

			var obj = req.Current as MapObject;
			if (obj != null)
			{
				obj.info.label = scriptCommand.num;
				obj.info.state.flag |= scriptCommand.flag;
			}

			flow.PopFront();
			// The script learns whether an object was dropped, and the label and flag are applied
			// only in that case.
			Resume(obj != null);
		}
	}
}
