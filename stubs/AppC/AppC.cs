// Stand-in for the appC Cloud store SDK (class AppC and its item store).
// A billing stand-in that answers unpaid: nothing is ever bought.
// - An AppC component (put it on a persistent object, as the SDK's own object)
//   becomes AppC.instance when it wakes, and starts the SDK with Init().
// - Init() makes AppC.ItemStore if there is none; until then ItemStore is null.
// - Every item count starts at 0 and lives in memory only. OpenItemStoreView()
//   buys nothing: the store view closes at once and, as the SDK does on close,
//   sends "ClosedItemstoreView" to instance.callbackTargetObject (to each of
//   its scripts that has such a method, if the object is active).
// - Only AddItemCount changes a count: the game's own call after a download,
//   or a test's own call.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class AppC : MonoBehaviour
{
    public static AppC instance { get; private set; }
    public static ItemStoreApi ItemStore { get; private set; }

    public GameObject callbackTargetObject;

    void Awake()
    {
        instance = this;
        Init();
    }

    void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static void Init()
    {
        if (ItemStore == null)
        {
            ItemStore = new ItemStoreApi();
        }
    }

    public class ItemStoreApi
    {
        private readonly Dictionary<string, int> counts = new Dictionary<string, int>();

        public int GetItemCount(string groupID)
        {
            int count;
            return counts.TryGetValue(groupID, out count) ? count : 0;
        }

        public void AddItemCount(string groupID, int num)
        {
            counts[groupID] = GetItemCount(groupID) + num;
        }

        public void OpenItemStoreView()
        {
            if (instance == null || instance.callbackTargetObject == null || !instance.callbackTargetObject.activeInHierarchy)
            {
                return;
            }
            foreach (var script in instance.callbackTargetObject.GetComponents<MonoBehaviour>())
            {
                var method = script.GetType().GetMethod("ClosedItemstoreView",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(script, null);
                }
            }
        }
    }
}
