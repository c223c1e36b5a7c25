/*
 * Shows the param's text as one or more messages. It is split once at construction, and
 * GetParam(0) picks the window mode.
 */
using System;

namespace RogueLive.Events
{
	public class MessageEvent : EventBase
	{
		/// <summary>
		/// Example: "A;\nB;\n" splits into "A" and "B"; empty pieces are dropped.
		/// </summary>
		private static readonly string[] splitter = new string[] { ";\n" };
		private readonly string[] messages;

		public MessageEvent(EventParam param, MapObject obj) : base(param, obj)
		{
			messages = param.text.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
		}

		public override MapObjectController.Decide Start(MapObject triggerObj, ActivateFlag activate)
		{
			base.Start(triggerObj, activate);
			// 0 and 2 queue waiting messages shown as Normal or Serif; 1 and 3 push straight to
			// the window. Other values show nothing, but StartNext still runs.
			switch ((int)param.GetParam(0))
			{
				case 0:
					for (int i = 0, last = messages.Length; i < last; ++i)
					{
						GameManager.PushWaitMessage(Utility.ReplaceTagText(messages[i]));
					}
					GameManager.StartWaitMessage(MessageWindow.Type.Normal);
					break;
				case 1:
					for (int i = 0, last = messages.Length; i < last; ++i)
					{
						CommonObjects.messageWindow.Push(Utility.ReplaceTagText(messages[i]));
					}
					break;
				case 2:
					for (int i = 0, last = messages.Length; i < last; ++i)
					{
						GameManager.PushWaitMessage(Utility.ReplaceTagText(messages[i]));
					}
					GameManager.StartWaitMessage(MessageWindow.Type.Serif);
					break;
				case 3:
					for (int i = 0, last = messages.Length; i < last; ++i)
					{
						CommonObjects.messageWindow.Push(Utility.ReplaceTagText(messages[i]), MessageWindow.Type.Serif);
					}
					break;
			}
			StartNext();
			return MapObjectController.Decide.ZeroStepEvent;
		}
	}
}
