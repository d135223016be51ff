using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using weldetro;
using WeldetroTypes;
using Xunit;
using Xunit.Abstractions;

namespace Weldetro.Tests
{
	public class FlowTests
	{
		private readonly ITestOutputHelper output;
		public FlowTests(ITestOutputHelper output) { this.output = output; }

		[Fact]
		public void StartMenuToWorkshop()
		{
			using (var game = new Game())
			{
				game.Step(3);
				int started = 0, ended = 0;
				LoadingManager.loadStarted += () => started++;
				LoadingManager.loadEnded += () => ended++;
				game.app.ClickStartMenuWorkshop();
				try
				{
					game.RunUntil(() => ended > 0, 30f, "loadEnded");
					Assert.Equal(25, Game.Get<System.Collections.Generic.Dictionary<string, AssetBundle>>(LoadingManager.instance, "m_ComponentAssetBundles").Count);
				}
				finally
				{
					foreach (var l in game.log) output.WriteLine(l);
					output.WriteLine(string.Join(",", game.posted));
					output.WriteLine(SceneManager.GetActiveScene().name + " " + game.app.applicationState + " " + LoadingManager.instance.loadingState + " ms=" + game.app.modelController?.modelState + " core=" + game.core.modelState + " ready=" + game.app.isSceneReady + " loading=" + game.app.isModelLoading + " tsr=" + game.app.modelController?.timeSinceReset + " ws=" + game.app.weldetroState.modelData.modelState + " init=" + Game.Get<bool>(game.app, "m_IsInitialised") + " mcs=" + ModelController.modelControllers.Count + " same=" + (ModelController.modelControllers[0] == game.app.modelController));
				}
			}
		}
	}
}
