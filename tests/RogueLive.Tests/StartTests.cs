using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RogueLive.Tests
{
	// 起動 (ジョブ 1-3)
	public class StartTests
	{
		[Fact]
		public void StartStopsAtStoreCheck()
		{
			Game.Boot();
			Game.Until(() => Game.Log().Contains("Please re-install"));
			Game.Step(60);
			Assert.False(CommonObjects.init);
			Assert.NotNull(CommonObjects.itemTable);
		}
	}
}
