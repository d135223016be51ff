/*
 * Tests the host's UI dialogs and a few small widgets, stepping the Game frame by frame. Most
 * tests use the hud dialog from UIManager, fitted with the fade image and main panel it reads.
 * They check the displayDialog and closeDialog events it posts to the core, decoded into short
 * strings by DialogEvents. The rest build QuickMenu, PlayerTimer, ProgressPieChart and
 * SkyboxGroundDepthCamera objects by hand and check their text, fill or camera settings after
 * stepping.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using weldetro;
using Xunit;
using static Host.MainScene;

namespace Weldetro.Tests
{
	public class DialogTests
	{
		/// <summary>The host's hud dialog (a hidden UnityDialog under UIManager) with the fade image and main panel a scene would set.</summary>
		private static UnityDialog Hud(out Image fade, out Image panel)
		{
			var dialog = (UnityDialog)UIManager.instance.hud.dialog;
			fade = Child(dialog.gameObject, "Fade").AddComponent<Image>();
			panel = Child(dialog.gameObject, "Panel").AddComponent<Image>();
			// The images are assigned to the dialog's private fields by name, as a scene would.
			Game.Set(dialog, "m_FadeImage", fade);
			Game.Set(dialog, "m_MainPanel", panel);
			return dialog;
		}

		/// <summary>The visible flags of the displayDialog events the core received, and "close:arg1" for closeDialog.</summary>
		private static List<string> DialogEvents(Game game)
		{
			// Each event's JSON is a PluginEvent; closeDialog keeps arg1 as is, and
			// displayDialog's arg1 holds a second JSON whose name and visible fields give entries
			// such as "hud:1".
			return game.core.postedEvents.Where(e => e.eventName == "displayDialog" || e.eventName == "closeDialog").Select(e =>
			{
				var pluginEvent = JsonUtility.FromJson<PluginEvent>(e.eventJson);
				if (e.eventName == "closeDialog")
				{
					return "close:" + pluginEvent.arg1;
				}
				var data = JsonUtility.FromJson<weldetro.json.dialog_data>(pluginEvent.arg1);
				return data.name + ":" + data.visible;
			}).ToList();
		}

		[Fact]
		public void ShowAndHideReportTheDialogToTheCore()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var dialog = Hud(out _, out _);
				// Marking the dialog fullscreen makes UIManager track it in
				// isFullscreenDialogDisplayed.
				Game.Set(dialog, "m_IsFullscreen", true);
				var tooltip = UIManager.instance.tooltip;

				dialog.Show();
				Assert.True(dialog.gameObject.activeSelf);
				Assert.True(dialog.visible);
				Assert.True(UIManager.instance.isFullscreenDialogDisplayed);
				Assert.Equal(new[] { "hud:1" }, DialogEvents(game));

				// Hiding resets the tooltip's reference count to 0.
				tooltip.referenceCount = 1;
				dialog.Hide();
				Assert.False(dialog.gameObject.activeSelf);
				Assert.False(dialog.visible);
				Assert.False(UIManager.instance.isFullscreenDialogDisplayed);
				Assert.Equal(0, tooltip.referenceCount);
				Assert.Equal(new[] { "hud:1", "hud:0" }, DialogEvents(game));
			}
		}

		[Fact]
		public void FadingShowSendsDisplayDialogOnceWhenTheFadeEnds()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var dialog = Hud(out var fade, out _);
				Game.Set(dialog, "m_FadeOnShow", true);

				dialog.Show();
				Assert.True(dialog.gameObject.activeSelf);
				// A fading show posts nothing until the fade ends.
				Assert.Empty(DialogEvents(game));
				// Speed 2 adds 2/60 alpha a frame: the 0.8 target is reached after about 24 frames.
				game.Step(20);
				Assert.Empty(DialogEvents(game));
				// After 20 frames alpha is about 20 × 2/60 ≈ 0.67.
				Assert.InRange(fade.color.a, 0.6f, 0.75f);
				game.Step(10);
				Assert.Equal(new[] { "hud:1" }, DialogEvents(game));
				Assert.InRange(fade.color.a, 0.8f, 0.84f);
				game.Run(1f);
				Assert.Single(DialogEvents(game));

				// Hiding mid-fade stops the fade: the dialog is never reported shown again.
				dialog.Hide();
				dialog.Show();
				game.Step(5);
				dialog.Hide();
				game.Run(1f);
				// The first Hide posts "hud:0"; the Show interrupted after 5 frames posts nothing;
				// the second Hide posts "hud:0" again.
				Assert.Equal(new[] { "hud:1", "hud:0", "hud:0" }, DialogEvents(game));

				// FadeIn runs Show's fade alone: one report once faded.
				dialog.FadeIn();
				Assert.True(dialog.isShowing);
				game.Run(1f);
				Assert.False(dialog.isShowing);
				Assert.Equal(new[] { "hud:1", "hud:0", "hud:0", "hud:1" }, DialogEvents(game));
			}
		}

		[Fact]
		public void FadeOutHidesTheDialogOnceFaded()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var dialog = Hud(out var fade, out _);
				dialog.FadeIn();
				Assert.True(dialog.isShowing);
				game.Run(1f);
				Assert.False(dialog.isShowing);
				Assert.True(dialog.visible);
				// Show has reported the dialog visible; the fade after it reports nothing more.
				Assert.Equal(new[] { "hud:1" }, DialogEvents(game));
				game.core.postedEvents.Clear();

				dialog.FadeOut();
				Assert.True(dialog.isHiding);
				// The dialog stays active during the fade and reports nothing until it is faded
				// out.
				game.Step(10);
				Assert.True(dialog.gameObject.activeSelf);
				Assert.Empty(DialogEvents(game));
				game.Run(1f);
				Assert.False(dialog.gameObject.activeSelf);
				Assert.False(dialog.visible);
				Assert.True(fade.color.a <= 0f);
				Assert.Equal(new[] { "hud:0" }, DialogEvents(game));
			}
		}

		[Fact]
		public void CloseDialogTellsTheCoreAndHides()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var dialog = Hud(out _, out _);
				Game.Set(dialog, "m_DialogReference", "hud_ref");
				dialog.Show();
				dialog.CloseDialog();
				Assert.False(dialog.gameObject.activeSelf);
				// The close event carries the dialog reference and comes before the hidden report.
				Assert.Equal(new[] { "hud:1", "close:hud_ref", "hud:0" }, DialogEvents(game));
			}
		}

		[Fact]
		public void MouseOverSetsThePanelColourOncePerChange()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var dialog = Hud(out _, out var panel);
				dialog.Show();
				// The host's dialogs have no size yet: none is under the mouse at the origin.
				game.Step(1);
				Assert.False(UIManager.instance.isMouseOver);
				var rect = dialog.GetComponent<RectTransform>();
				rect.position = new Vector3(100, 100, 0);
				// With the default centred pivot the dialog covers 75 to 125 on each axis, so
				// (110, 90) is inside and (10, 90) is outside.
				rect.sizeDelta = new Vector2(50, 50);

				Input.mousePosition = new Vector3(110, 90, 0);
				game.Step(1);
				Assert.True(dialog.isMouseOver);
				Assert.True(UIManager.instance.isMouseOver);
				// Over the dialog the panel alpha is 0.8; off it, 0.5.
				Assert.Equal(0.8f, panel.color.a, 3);
				// Still over: the colour is not set again.
				panel.color = Color.white;
				game.Step(1);
				Assert.Equal(Color.white, panel.color);

				Input.mousePosition = new Vector3(10, 90, 0);
				game.Step(1);
				Assert.False(dialog.isMouseOver);
				Assert.False(UIManager.instance.isMouseOver);
				Assert.Equal(0.5f, panel.color.a, 3);
			}
		}

		[Fact]
		public void SettingsReachEveryChildSliderAndSwitchOfThatName()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var dialog = Hud(out _, out _);
				// Each SettingsSlider gets a Unity Slider on the same object and a setting name
				// set by field.
				SettingsSlider Slider(GameObject parent, string setting)
				{
					var go = Child(parent, setting);
					go.AddComponent<Slider>();
					var slider = go.AddComponent<SettingsSlider>();
					Game.Set(slider, "m_SettingName", setting);
					return slider;
				}
				var near = Slider(dialog.gameObject, "ambient");
				var deep = Slider(near.gameObject, "ambient");
				var other = Slider(dialog.gameObject, "engine");
				var toggle = Child(dialog.gameObject, "Switch").AddComponent<SettingsSwitch>();
				Game.Set(toggle, "m_SettingName", "vsync");

				// The core's settingsChanged event reaches the dialogs shown.
				dialog.Show();
				// The core's settingsChanged event reaches the "ambient" slider nested in another
				// as well as the direct one; the "engine" slider stays at 0.
				game.app.PluginCallback("settingsChanged", JsonUtility.ToJson(new PluginEvent { arg1 = "ambient", arg2 = "0.5" }));
				game.Step();
				Assert.Equal(0.5f, near.GetValueAsFloat());
				Assert.Equal(0.5f, deep.GetValueAsFloat());
				Assert.Equal(0f, other.GetValueAsFloat());

				dialog.HandleSettingsChanged("vsync", "true");
				Assert.True(toggle.isOn);
				// "yes" does not turn the switch off, while "False" does.
				dialog.HandleSettingsChanged("vsync", "yes");
				Assert.True(toggle.isOn);
				dialog.HandleSettingsChanged("vsync", "False");
				Assert.False(toggle.isOn);
			}
		}

		[Fact]
		public void GotoMainMenuHidesTheDialogAndLoadsTheStartMenu()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var dialog = Hud(out _, out _);
				dialog.Show();
				var loaded = new List<string>();
				SceneManager.sceneLoaded += (scene, mode) => loaded.Add(scene.name);
				// The start menu scene loads after a frame, and the dialog is hidden.
				dialog.ClickGotoMainMenu();
				game.Step(1);
				Assert.False(dialog.visible);
				Assert.Equal(new[] { UIManager.instance.startMenuSceneName }, loaded);
			}
		}

		[Fact]
		public void QuickMenuButtonsShowTheirTextAndRestoreHomeMenu()
		{
			using (var game = new Game())
			{
				var menu = new GameObject("QuickMenu").AddComponent<QuickMenu>();
				menu.m_MenuText = Child(menu.gameObject, "Text").AddComponent<Text>();
				var transmitter = Child(menu.gameObject, "Tx").AddComponent<QuickMenuButton>();
				transmitter.m_Text = "Virtual Transmitter";
				var recorder = Child(menu.gameObject, "Rec").AddComponent<QuickMenuButton>();
				recorder.m_Text = "Flight Recorder";
				game.Step(3);

				var pointer = new PointerEventData(null);
				// Entering a button shows its text; leaving restores "Home Menu".
				transmitter.OnPointerEnter(pointer);
				Assert.Equal("Virtual Transmitter", menu.m_MenuText.text);
				transmitter.OnPointerExit(pointer);
				recorder.OnPointerEnter(pointer);
				Assert.Equal("Flight Recorder", menu.m_MenuText.text);
				recorder.OnPointerExit(pointer);
				Assert.Equal("Home Menu", menu.m_MenuText.text);

				SceneManager.LoadScene("Workbench_Release");
				game.Step(2);
				// A destroyed Unity object compares false, so these checks show the menu and
				// button survive the scene load.
				Assert.True(menu);
				Assert.True(recorder);
			}
		}

		[Fact]
		public void PlayerTimerShowsElapsedAndRemainingTime()
		{
			using (var game = new Game())
			{
				var go = new GameObject("Timer");
				var elapsed = Child(go, "Start").AddComponent<Text>();
				var remaining = Child(go, "End").AddComponent<Text>();
				var timer = go.AddComponent<PlayerTimer>();
				Game.Set(timer, "m_StartTimeText", elapsed);
				Game.Set(timer, "m_EndTimeText", remaining);
				timer.totalTime = 70f;
				timer.currentTime = 58.5f;
				// 180 frames at 1/60 s add 3 s: 61.5 s elapsed shows "1:01", and 8.5 s remaining
				// shows "-0:08".
				for (int i = 0; i < 180; i++)
				{
					game.Step(1);
					timer.currentTime += Time.deltaTime;
				}
				game.Step(1);
				Assert.Equal("1:01", elapsed.text);
				Assert.Equal("-0:08", remaining.text);

				// Past the total the remaining time is negative, and TimeSpan gives negative parts.
				timer.currentTime = 75f;
				game.Step(1);
				Assert.Equal("1:15", elapsed.text);
				Assert.Equal("-0:-05", remaining.text);
			}
		}

		[Fact]
		public void PieChartRefreshesAtMostOncePerInterval()
		{
			using (var game = new Game())
			{
				var chart = new GameObject("Pie").AddComponent<ProgressPieChart>();
				chart.fillImage = Child(chart.gameObject, "Fill").AddComponent<Image>();
				chart.text = Child(chart.gameObject, "Text").AddComponent<Text>();
				chart.progress = 40;
				game.Step(1);
				Assert.Equal(0.4f, chart.fillImage.fillAmount, 4);
				Assert.Equal("40%", chart.text.text);

				chart.progress = 70;
				// Ten frames later the text still shows the old 40%, but by sixteen frames it is
				// refreshed, so updates wait out an interval instead of following every change.
				game.Step(10);
				Assert.Equal("40%", chart.text.text);
				game.Step(6);
				Assert.Equal(0.7f, chart.fillImage.fillAmount, 4);
				Assert.Equal("70%", chart.text.text);
				chart.progress = 90;
				game.Run(2f);
				Assert.Equal("90%", chart.text.text);
			}
		}

		[Fact]
		public void SkyboxDepthCameraGetsTheReplacementShader()
		{
			using (var game = new Game())
			{
				var go = new GameObject("DepthCamera");
				var camera = go.AddComponent<Camera>();
				var depth = go.AddComponent<SkyboxGroundDepthCamera>();
				depth.EffectShader = Shader.Find("Hidden/SkyboxGroundDepth");
				// After one frame the camera renders with the effect shader, replacing by the
				// RenderType tag.
				game.Step(1);
				Assert.Same(depth.EffectShader, camera.replacementShader);
				Assert.Equal("RenderType", camera.replacementTag);
			}
		}
	}
}
