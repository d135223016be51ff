using System.Linq;
using UnityEngine;
using WeldetroTypes;
using Xunit;

namespace Weldetro.Tests
{
	public class StartTests
	{
		[Fact]
		public void HostSceneStartsTheCoreAndReachesTheStartMenu()
		{
			using (var game = new Game())
			{
				game.Step(3);

				Assert.True(game.core.isLoaded);
				Assert.Equal(510, game.core.keyCodes.Count);
				Assert.Equal("Space", game.core.keyCodes[(int)KeyCode.Space]);
				Assert.Contains("\"isStartWorkbench\":false", game.core.systemSettingsJson);
				Assert.Equal(ApplicationState.WELDETRO_STATE_START_MENU, game.app.applicationState);
			}
		}
	}
}
