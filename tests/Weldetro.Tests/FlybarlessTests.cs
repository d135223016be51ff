/*
 * Builds the flybarless panel and the quick dialogs by hand and checks how they load, change and
 * save the controller's attribs and what they send to the core. Start writes the attrib rows (the
 * eleven preset titles, switches, gyro mode, ResponseMode and four preset lists) for model 7 and
 * controller row 42. A trigger counts every value update into a writes table, so tests can check
 * how many times each title was saved. BuildPanel and BuildQuick attach the components and set
 * their private fields with Game.Set, naming each slider or switch after its attrib title. The
 * tests then move sliders, dropdowns and buttons and read back the attribs and the
 * "applyFlybarless" and "updateResponseMode" events.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using weldetro;
using Xunit;
using static Host.MainScene;

namespace Weldetro.Tests
{
	/// <summary>
	/// The flybarless panel (ComponentConfigFlybarless under the ComponentConfiguration dialog), the
	/// quick flybarless dialog and the quick fixed-wing dialog, built as a scene would, on a model
	/// (sim_states model_id 7) whose flybarless controller is configured model 42.
	/// </summary>
	public class FlybarlessTests
	{
		/// <summary>
		/// ModelId becomes sim_states model_id. Fbl is the configured_model_id of every attrib row
		/// and the selected component row.
		/// </summary>
		private const int ModelId = 7, Fbl = 42;

		// The preset titles in preset order (FlEqHelperService.m_VBarModeTitles) with their stored values.
		private static readonly string[] Titles = { "FlEqVBarCyclicAgility", "FlEqVBarStickExponential", "FlEqVBarFlybarEmulation", "FlEqVBarCyclicMixing", "FlEqVBarAileronGain", "FlEqVBarElevatorGain", "FlEqVBarAileronStopDamping", "FlEqVBarElevatorStopDamping", "FlEqVBarCyclicDeadband", "FlEqVBarCollectiveManagement", "FlEqVBarStickSensitivity" };
		/// <summary>
		/// Index-aligned with Titles. The stick sensitivity is stored scaled: 116.1 shows as 116.1
		/// / 1.161 = 100 on its slider.
		/// </summary>
		private static readonly string[] Stored = { "60", "25", "15", "35", "50", "45", "40", "30", "3", "55", "116.1" };
		/// <summary>
		/// The Pro preset, third in the mode dropdown (index 2), sent to the core as the one-based
		/// "3".
		/// </summary>
		private static readonly float[] Pro = { 90, 20, 10, 40, 65, 65, 55, 55, 1, 70, 60 };
		private const string Stick = "FlEqVBarStickSensitivity";

		private static Game Start(string responseMode = "1")
		{
			var game = new Game();
			game.Step(3);
			game.Sql("UPDATE sim_states SET value = '7' WHERE param = 'model_id'");
			// The trigger fires on UPDATE OF value only, so the inserts below leave writes empty
			// and each later save of a title adds one row.
			game.Sql("CREATE TABLE writes (title TEXT); CREATE TRIGGER count_writes AFTER UPDATE OF value ON attribs BEGIN INSERT INTO writes (title) VALUES (new.title); END;");
			// Each preset row is a comma list of eleven values in Titles order. The gyro dropdown
			// starts from "on", the left servo switch from "0" and the gyro reverse switch from
			// "true".
			var rows = Titles.Zip(Stored, (t, v) => new[] { t, v }).Concat(new[]
			{
				new[] { "Type", "flybarctrl" }, new[] { "FlEqVBarLeftServoReverse", "0" }, new[] { "FlEqVBarGyroReverse", "true" },
				new[] { "FlEqVBarStabilize", "on" }, new[] { "ResponseMode", responseMode },
				new[] { "VBarSportMode", "50,40,30,60,55,55,45,45,2,50,100" }, new[] { "VBarExpertMode", "70,30,20,50,60,60,50,50,1,60,80" },
				new[] { "VBarProMode", string.Join(",", Pro) }, new[] { "VBarCustomMode", "40,50,40,70,45,45,35,35,3,40,50" },
			});
			foreach (var r in rows)
			{
				// All rows start applied ('true'), for model 7 and controller 42.
				game.db.ExecuteQueryDML("INSERT INTO attribs (title, value, model_id, configured_model_id, applied) VALUES ($p0, $p1, $p2, $p3, 'true')", r[0], r[1], ModelId, Fbl);
			}
			game.app.selectedComponentRowId = Fbl;
			return game;
		}

		private static string Attrib(Game game, string title, string applied = "true")
		{
			// applied picks committed ('true') or pending ('false') rows. The result is null when
			// no row matches.
			var q = game.db.ExecuteQuery("SELECT value FROM attribs WHERE title = '" + title + "' AND applied = '" + applied + "'");
			return q.rows.Count == 0 ? null : Util.GetFieldValue(q.rows[0], "value");
		}

		private static float AttribF(Game game, string title)
		{
			// Invariant culture, so "116.1" parses the same under any locale.
			return float.Parse(Attrib(game, title), CultureInfo.InvariantCulture);
		}

		private static int Writes(Game game, string title = null)
		{
			// Counts all saves, or only those of one title.
			var q = game.db.ExecuteQuery("SELECT count(*) AS n FROM writes" + (title == null ? "" : " WHERE title = '" + title + "'"));
			return int.Parse(Util.GetFieldValue(q.rows[0], "n"));
		}

		private static PluginManager.EventRecord[] Events(Game game, string name)
		{
			return game.core.postedEvents.Where(e => e.eventName == name).ToArray();
		}

		private static SettingsSlider Slider(GameObject parent, string data)
		{
			// The slider's range is 0 to 100, and m_Data holds the attrib title that the slider
			// reads and writes.
			var go = Child(parent, data);
			go.AddComponent<Slider>().maxValue = 100f;
			var s = go.AddComponent<SettingsSlider>();
			Game.Set(s, "m_Data", data);
			return s;
		}

		private static SettingsSwitch Switch(GameObject parent, string data)
		{
			var s = Child(parent, data).AddComponent<SettingsSwitch>();
			Game.Set(s, "m_Data", data);
			return s;
		}

		private static Dropdown Dropdown(GameObject parent, string name, UnityAction<int> onChange, params string[] options)
		{
			var d = Child(parent, name).AddComponent<Dropdown>();
			d.options.AddRange(options.Select(o => new Dropdown.OptionData(o)));
			// The listener makes each value change call the handler under test.
			d.onValueChanged.AddListener(onChange);
			return d;
		}

		private static Button Button(GameObject parent, UnityAction onClick)
		{
			var b = Child(parent, "Button").AddComponent<Button>();
			b.onClick.AddListener(onClick);
			return b;
		}

		private class Panel
		{
			public ComponentConfigFlybarless panel;
			public SettingsSlider agility, stick, aileron;
			public SettingsSwitch left, gyroReverse;
			public Dropdown mode, gyro;
			public Button apply, close;
			public GameObject closePanel, applyCancelPanel;
		}

		/// <summary>The panel under UIManager.instance.componentConfig, as the scene holds it.</summary>
		private static Panel BuildPanel()
		{
			var config = UIManager.instance.componentConfig;
			var go = Child(config.gameObject, "flybarless_panel");
			go.AddComponent<FlEqHelperService>();
			var p = new Panel { panel = go.AddComponent<ComponentConfigFlybarless>() };
			p.agility = Slider(go, Titles[0]);
			p.aileron = Slider(go, Titles[4]);
			p.stick = Slider(go, Stick);
			// The other slider groups are empty, leaving agility in M1, stick in M2 and aileron in
			// T1.
			foreach (var f in new[] { "m_SlidersM3", "m_SlidersM4", "m_SlidersM5", "m_SlidersM6", "m_SlidersT2", "m_SlidersT3", "m_SlidersT4" })
			{
				Game.Set(p.panel, f, new SettingsSlider[0]);
			}
			Game.Set(p.panel, "m_SlidersM1", new[] { p.agility });
			Game.Set(p.panel, "m_SlidersM2", new[] { p.stick });
			Game.Set(p.panel, "m_SlidersT1", new[] { p.aileron });
			p.left = Switch(go, "FlEqVBarLeftServoReverse");
			p.gyroReverse = Switch(go, "FlEqVBarGyroReverse");
			Game.Set(p.panel, "m_LeftServoReverse", new[] { p.left });
			Game.Set(p.panel, "m_RightServoReverse", new SettingsSwitch[0]);
			Game.Set(p.panel, "m_CentreServoReverse", new SettingsSwitch[0]);
			Game.Set(p.panel, "m_ReverseGyroSenseSwitch", p.gyroReverse);
			p.mode = Dropdown(go, "Mode", p.panel.OnFlybarlessModeValueChanged);
			// Index 1, "Active Stability", matches FlEqVBarStabilize "on". Index 0 writes "off".
			p.gyro = Dropdown(go, "GyroMode", p.panel.OnGyroModeValueChanged, "Normal", "Active Stability");
			Game.Set(p.panel, "m_FlybarlessMode", p.mode);
			Game.Set(p.panel, "m_GyroMode", p.gyro);
			// The close and apply buttons go on the config buttons' own panels, so the panel
			// switching between them can be checked.
			p.closePanel = Game.Get<GameObject>(config.componentConfigButtons, "m_ClosePanel");
			p.applyCancelPanel = Game.Get<GameObject>(config.componentConfigButtons, "m_ApplyCancelPanel");
			p.close = Button(p.closePanel, p.panel.OnConfigClose);
			p.apply = Button(p.applyCancelPanel, p.panel.OnClickApply);
			return p;
		}

		private static Panel OpenPanel(Game game)
		{
			var p = BuildPanel();
			// The 0.3 seconds after Show let the panel load the stored values before tests read
			// them.
			UIManager.instance.componentConfig.dialog.Show();
			game.Run(0.3f);
			return p;
		}

		private class Quick
		{
			public QuickFlybarless quick;
			public SettingsSlider[] sliders;
			public Dropdown mode;
			public Button apply;
		}

		/// <summary>The quick flybarless dialog under the UIManager: UnityDialog, FlEqHelperService, one slider per preset title.</summary>
		private static Quick BuildQuick()
		{
			var go = Child(UIManager.instance.gameObject, "quick_flybarless");
			go.AddComponent<RectTransform>();
			var dialog = go.AddComponent<UnityDialog>();
			Game.Set(dialog, "m_DialogName", "quick_flybarless");
			// Inactive until Show, like a hidden dialog.
			go.SetActive(false);
			go.AddComponent<FlEqHelperService>();
			var q = new Quick { quick = go.AddComponent<QuickFlybarless>() };
			Game.Set(q.quick, "m_Dialog", dialog);
			// One slider per title in preset order, so sliders[i] matches Titles[i] and
			// sliders[10] is the stick sensitivity.
			q.sliders = Titles.Select(t => Slider(go, t)).ToArray();
			Game.Set(q.quick, "m_Sliders", q.sliders);
			q.mode = Dropdown(go, "Mode", q.quick.OnFlybarlessModeValueChanged);
			Game.Set(q.quick, "m_FlybarlessMode", q.mode);
			q.apply = Button(go, q.quick.ClickApply);
			return q;
		}

		[Fact]
		public void PanelLoadsTheControllerWritesSwitchAndGyroAndAppliesOnApplyAndClose()
		{
			using (var game = Start())
			{
				// The apply/cancel panel is shown first. Opening the flybarless panel swaps to the
				// close panel, and closing swaps back.
				UIManager.instance.componentConfig.componentConfigButtons.ShowApplyCancelPanel();
				var p = OpenPanel(game);

				Assert.True(p.closePanel.activeSelf);
				Assert.False(p.applyCancelPanel.activeSelf);
				Assert.Equal(new[] { 60f, 50f }, new[] { p.agility.GetValueAsFloat(), p.aileron.GetValueAsFloat() });
				// 116.1 stored / 1.161 = 100 shown.
				Assert.Equal(116.1f / 1.161f, p.stick.GetValueAsFloat(), 3);
				Assert.False(p.left.isOn);
				Assert.True(p.gyroReverse.isOn);
				Assert.Equal(game.app.flybarlessOptions, p.mode.options.Select(o => o.text));
				Assert.Equal(0, p.mode.value);
				Assert.Equal(1, p.gyro.value);
				// Loading the values saves nothing.
				Assert.Equal(0, Writes(game));

				// Switches and the gyro mode save at once, without waiting for a batch.
				p.left.OnPointerClick(new PointerEventData(null));
				Assert.Equal("1", Attrib(game, "FlEqVBarLeftServoReverse"));
				p.gyro.value = 0;
				Assert.Equal("off", Attrib(game, "FlEqVBarStabilize"));

				p.aileron.slider.value = 70;
				// Apply posts "applyFlybarless" at once. The changed values are in the database
				// after the next Step. The untouched stick slider still round-trips to 116.1.
				p.apply.onClick.Invoke();
				Assert.Single(Events(game, "applyFlybarless"));
				game.Step();
				Assert.Equal(70f, AttribF(game, Titles[4]));
				Assert.Equal(116.1f, AttribF(game, Stick), 3);

				// Closing applies again, a second event, and brings back the apply/cancel panel.
				p.close.onClick.Invoke();
				Assert.Equal(2, Events(game, "applyFlybarless").Length);
				Assert.True(p.applyCancelPanel.activeSelf);
			}
		}

		[Fact]
		public void QuickDialogRemovesPendingRowsLoadsValuesAndAppliesEverySlider()
		{
			using (var game = Start())
			{
				// Pending rows, one for the controller and one preset row with configured_model_id
				// 0, must be gone once the quick dialog opens.
				game.Sql("INSERT INTO attribs (title, value, model_id, configured_model_id, applied) VALUES ('FlEqVBarCyclicAgility', '5', 7, 42, 'false'), ('VBarSportMode', '1,1', 7, 0, 'false')");
				var q = BuildQuick();
				q.quick.dialog.Show();
				game.Run(0.3f);

				Assert.Null(Attrib(game, Titles[0], "false"));
				Assert.Null(Attrib(game, "VBarSportMode", "false"));
				Assert.Equal(Stored.Select(s => float.Parse(s, CultureInfo.InvariantCulture)).Take(10), q.sliders.Take(10).Select(s => s.GetValueAsFloat()));
				Assert.Equal(100f, q.sliders[10].GetValueAsFloat(), 3);
				Assert.Equal(0, q.mode.value);
				Assert.False(q.quick.isInitialising);

				// Index 2 loads the Pro preset. The stick slider shows round(60 × 0.861 + 0.5) =
				// round(52.16) = 52.
				q.mode.value = 2;
				game.Step();
				Assert.Equal(Pro.Take(10), q.sliders.Take(10).Select(s => s.GetValueAsFloat()));
				Assert.Equal(Mathf.Round(60f * 0.861f + 0.5f), q.sliders[10].GetValueAsFloat());
				Assert.Equal("Pro", JsonUtility.FromJson<PluginEvent>(Events(game, "updateResponseMode").Single().eventJson).arg1);

				q.sliders[0].slider.value = 33;
				// The writes table is cleared so that only the apply is counted. Every slider is
				// then saved exactly once, changed or not.
				game.Sql("DELETE FROM writes");
				float resetBefore = CameraManager.instance.modelResetTime;
				q.apply.onClick.Invoke();
				game.Step(5);

				foreach (var s in q.sliders)
				{
					Assert.Equal(1, Writes(game, s.data));
				}
				Assert.Equal(33f, AttribF(game, Titles[0]));
				// The stick is saved as shown × 1.161, for example 52 × 1.161 = 60.372.
				Assert.Equal(q.sliders[10].GetValueAsFloat() * 1.161f, AttribF(game, Stick), 3);
				var sent = JsonUtility.FromJson<PluginEvent>(Events(game, "updateResponseMode").Last().eventJson);
				Assert.Equal("Pro", sent.arg1);
				// arg2 carries the one-based mode: index 2 becomes "3".
				Assert.Equal("3", sent.arg2);
				Assert.False(q.quick.dialog.visible);
				Assert.True(CameraManager.instance.modelResetTime > resetBefore);
			}
		}

		[Fact]
		public void QuickFixedwingApplyResetsTheModel()
		{
			using (var game = Start())
			{
				var fixedWing = UIManager.instance.fixedWingDialog;
				// The fixed-wing dialog gets an apply button wired to its ClickApply.
				var apply = Button(fixedWing.gameObject, ((QuickFixedwing)fixedWing).ClickApply);
				fixedWing.dialog.Show();
				game.Step();
				float resetBefore = CameraManager.instance.modelResetTime;
				apply.onClick.Invoke();
				Assert.True(CameraManager.instance.modelResetTime > resetBefore);
			}
		}

		[Fact]
		public void SliderChangesAreWrittenOncePerSliderInBatchesAtMostEveryThreeSeconds()
		{
			using (var game = Start())
			{
				var p = OpenPanel(game);
				float moved = Time.time;
				// Two moves of one slider within the batch count as one change. Only the last
				// value, 25, is saved.
				p.agility.slider.value = 20;
				p.agility.slider.value = 25;
				p.aileron.slider.value = 70;
				game.Step(2);
				// Two frames after the moves nothing is saved yet. The first batch comes within
				// 3.1 seconds.
				Assert.Equal(0, Writes(game));
				Assert.Empty(Events(game, "applyFlybarless"));

				game.RunUntil(() => Events(game, "applyFlybarless").Length == 1, 3.1f, "first batch");
				game.Step();
				Assert.Equal(1, Writes(game, Titles[0]));
				Assert.Equal(1, Writes(game, Titles[4]));
				// The stick slider was not moved, so it is not saved.
				Assert.Equal(0, Writes(game, Stick));
				Assert.Equal(25f, AttribF(game, Titles[0]));
				Assert.Equal(70f, AttribF(game, Titles[4]));

				float batch = Time.time;
				p.stick.slider.value = 50;
				game.RunUntil(() => Events(game, "applyFlybarless").Length == 2, 3.1f, "second batch");
				// A change made right after a batch waits for the next batch, about three seconds
				// later.
				Assert.True(Time.time - batch > 2.9f);
				game.Step();
				Assert.Equal(1, Writes(game, Stick));
				Assert.Equal(1, Writes(game, Titles[0]));
				// 50 shown × 1.161 = 58.05 stored.
				Assert.Equal(50f * 1.161f, AttribF(game, Stick), 3);

				game.Run(4f);
				// Nothing is pending, so no third batch comes within four seconds.
				Assert.Equal(2, Events(game, "applyFlybarless").Length);
			}
		}

		[Fact]
		public void PanelModeChangeLoadsThePresetIntoSlidersWritesItAndSendsTheOneBasedMode()
		{
			using (var game = Start())
			{
				var p = OpenPanel(game);
				// The mode change sets the sliders, saves all eleven preset values raw (stick 60,
				// shown as 52) and sends "Pro" with the one-based "3".
				p.mode.value = 2;

				Assert.Equal(new[] { Pro[0], Pro[4] }, new[] { p.agility.GetValueAsFloat(), p.aileron.GetValueAsFloat() });
				Assert.Equal(Mathf.Round(Pro[10] * 0.861f + 0.5f), p.stick.GetValueAsFloat());
				Assert.Equal(Pro, Titles.Select(t => AttribF(game, t)));
				var sent = JsonUtility.FromJson<PluginEvent>(Events(game, "updateResponseMode").Single().eventJson);
				Assert.Equal("Pro", sent.arg1);
				Assert.Equal("3", sent.arg2);

				// The preset's own slider moves are not user changes: no batch follows.
				game.Run(3.5f);
				Assert.Empty(Events(game, "applyFlybarless"));
			}
		}

		[Fact]
		public void QuickDialogTakesEachQueryResultByItsTag()
		{
			using (var game = Start())
			{
				var q = BuildQuick();
				q.quick.dialog.Show();
				game.Run(0.3f);
				q.mode.value = 3;
				game.Step(2);
				float stickShown = q.sliders[10].GetValueAsFloat(), aileronShown = q.sliders[4].GetValueAsFloat();
				// The database changes behind the dialog. Only a query result that carries a
				// slider's tag may update that slider.
				game.Sql("UPDATE attribs SET value = '42' WHERE title = 'FlEqVBarAileronGain'; UPDATE attribs SET value = '116.1' WHERE title = 'FlEqVBarStickSensitivity'; UPDATE attribs SET value = '' WHERE title = 'ResponseMode'");

				// The result arrives on the next Step and changes only the aileron slider (42).
				// The stick slider keeps its shown value though its row changed.
				Game.Call(q.quick, "getAttribs", Titles[4], "0", "true", "getValue_" + Titles[4]);
				Assert.Equal(aileronShown, q.sliders[4].GetValueAsFloat());
				game.Step();
				Assert.Equal(42f, q.sliders[4].GetValueAsFloat());
				Assert.Equal(stickShown, q.sliders[10].GetValueAsFloat());

				// A stored ResponseMode without a value counts as mode 1.
				q.quick.getDialogDetails("true");
				game.Step();
				Assert.Equal(1, q.quick.currentResponseMode);
				Assert.Equal(0, q.mode.value);
				Assert.Equal("Sport", q.mode.captionText.text);
			}
		}

		[Theory]
		[InlineData("", null)]
		[InlineData("1", "VBarCustomMode")]
		public void PanelLoadsAndStaysUsableWithAnEmptyResponseModeOrAMissingPreset(string responseMode, string droppedPreset)
		{
			using (var game = Start(responseMode))
			{
				// With a null droppedPreset the condition is title = '', so no row is deleted.
				game.Sql("DELETE FROM attribs WHERE title = '" + droppedPreset + "'");
				var p = OpenPanel(game);
				Assert.Equal(60f, p.agility.GetValueAsFloat());
				// The panel must load without a FormatException in the log, and its slider batch
				// must still save after the mode moves to index 3.
				Assert.DoesNotContain(game.log, l => l.Contains("FormatException"));

				p.mode.value = 3;
				p.aileron.slider.value = 70;
				game.RunUntil(() => Events(game, "applyFlybarless").Length == 1, 3.1f, "batch");
				game.Step();
				Assert.Equal(70f, AttribF(game, Titles[4]));
			}
		}

		/// <summary>
		/// The stored mode is one-based: "3" opens at index 2, and an empty value opens at index 0.
		/// Opening must send no "updateResponseMode".
		/// </summary>
		[Theory]
		[InlineData("", 0)]
		[InlineData("3", 2)]
		public void QuickDialogOpensOnTheStoredModeWithoutApplyingIt(string responseMode, int index)
		{
			using (var game = Start(responseMode))
			{
				var q = BuildQuick();
				q.quick.dialog.Show();
				game.Run(0.3f);
				Assert.Equal(60f, q.sliders[0].GetValueAsFloat());
				Assert.Equal(index, q.mode.value);
				Assert.Empty(Events(game, "updateResponseMode"));
				Assert.False(q.quick.isInitialising);
			}
		}
	}
}
