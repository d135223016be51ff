/*
 * Builds each component configuration panel the way a scene would, as a hidden child of the
 * component configuration dialog with its controls assigned to private fields by name, then
 * enables it and waits for its delayed setup. Each test opens a Game on model 7 with a chosen
 * component row selected and seeds attribute rows through SQL. It then checks what the controls
 * load and what the panel writes back to the attribs table or posts to the core as events. The
 * helpers are called in a fixed order: Open, seeding, Panel and its controls, listener wiring,
 * then Enable. Attributes must be seeded before Enable, because the panel reads them during setup.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using weldetro;
using Xunit;
using static Host.MainScene;

namespace Weldetro.Tests
{
	/// <summary>Each panel built as a scene builds it under the component configuration dialog, on model 7.</summary>
	public class ComponentPanelTests
	{
		private static Game Open(int componentRowId)
		{
			// A new Game has model 7 and its component rows in place once three frames have run,
			// so the SQL runs after that.
			var game = new Game();
			game.Step(3);
			// Model 7 is inserted enabled and made current through sim_states; configured_models
			// rows 14 and 15 give the servo and servo-horn tests rows on channel 3.
			game.Sql("insert into models (id, resource, enabled) values (7, 'Models/Trainer', 1); update sim_states set value = 7 where param = 'model_id';" +
				"insert into configured_models (id, lft, channel) values (14, 30, 3), (15, 31, 3)");
			// The row is selected before the dialog is shown, so panels set up afterwards read
			// that component; -1 selects none.
			game.app.selectedComponentRowId = componentRowId;
			UIManager.instance.componentConfig.dialog.Show();
			return game;
		}

		/// <summary>
		/// Values are passed as $p parameters and stored as literals. Model 7 and applied "true"
		/// are the defaults; rows on model 8 or with applied "false" let tests check that panels
		/// skip them.
		/// </summary>
		private static void Attrib(Game game, int component, string title, string value, int model = 7, string applied = "true") =>
			game.db.ExecuteQueryDML("insert into attribs (title, value, ref_component_id, model_id, configured_model_id, applied) values ($p0, $p1, 0, $p2, $p3, $p4)", title, value, model, component, applied);

		private static void Attribs(Game game, int component, params string[] titleValues)
		{
			// The params are title/value pairs in that order, each stored for model 7 and applied.
			for (int i = 0; i < titleValues.Length; i += 2) Attrib(game, component, titleValues[i], titleValues[i + 1]);
		}

		private static string Value(Game game, int component, string title, int model = 7)
		{
			// Filtering by component and model keeps the other components' rows and the model 8
			// rows that tests seed out of the result; the first matching row's value is returned.
			var q = game.db.ExecuteQuery("select value from attribs where title = '" + title + "' and configured_model_id = " + component + " and model_id = " + model);
			return Util.GetFieldValue(q.rows.FirstOrDefault(), "value");
		}

		private static T Panel<T>() where T : Component
		{
			// The child is named after the panel type and deactivated before AddComponent, so
			// Unity runs none of the panel's enable-time code until the fields are assigned and
			// Enable activates it.
			var go = Child(UIManager.instance.componentConfig.gameObject, typeof(T).Name);
			go.SetActive(false);
			return go.AddComponent<T>();
		}

		private static Dropdown Dropdown(Component panel, string field, params string[] options)
		{
			// The dropdown is created on a child named after the field, filled, then assigned to
			// the panel's field of that name, so the name must match the panel's field exactly.
			var d = Child(panel.gameObject, field).AddComponent<Dropdown>();
			d.AddOptions(options.ToList());
			Game.Set(panel, field, d);
			return d;
		}

		private static SettingsSlider Slider(Component panel, string field, float min, float max)
		{
			// The panel reads its range from the inner Unity Slider named "Slider"; min and max
			// are set there, not on the SettingsSlider.
			var s = Child(panel.gameObject, field).AddComponent<SettingsSlider>();
			var ui = Child(s.gameObject, "Slider").AddComponent<UnityEngine.UI.Slider>();
			ui.maxValue = max;
			ui.minValue = min;
			Game.Set(panel, field, s);
			return s;
		}

		/// <summary>Enables the panel and waits for its Setup (a frame and 0.1 s).</summary>
		private static void Enable(Game game, Component panel)
		{
			panel.gameObject.SetActive(true);
			// 0.2 s covers the panel's one frame and 0.1 s setup delay with margin.
			game.Run(0.2f);
		}

		/// <summary>
		/// The latest event of that name, or null when none was posted; tests use null to prove
		/// nothing was sent.
		/// </summary>
		private static PluginManager.EventRecord Posted(Game game, string name) => game.core.postedEvents.LastOrDefault(e => e.eventName == name);

		[Fact]
		public void FuelPanelShowsAndWritesNitroAndSmoke()
		{
			// Setting Dropdown.value raises onValueChanged at once, so the writes are checked
			// without stepping.
			using (var game = Open(10))
			{
				Attrib(game, 10, "FlEqNitroBoost", "15");
				Attrib(game, 10, "template", "RedSmoke");
				var panel = Panel<ComponentConfigFuel>();
				var nitro = Dropdown(panel, "m_FuelNitroDropdown", "5%", "10%", "15%", "20%", "25%", "30%");
				var smoke = Dropdown(panel, "m_SmokeColourDropdown", "None", "White", "Red", "Blue", "Pink", "Cyan", "Green", "Yellow", "Orange", "Purple", "Violet", "Grey");
				nitro.onValueChanged.AddListener(panel.OnFuelNitroDropdownChanged);
				smoke.onValueChanged.AddListener(panel.OnSmokeColourDropdownChanged);
				Enable(game, panel);
				// Stored "15" selects "15%" and template "RedSmoke" shows "Red", so the stored and
				// shown forms differ.
				Assert.Equal("15%", nitro.captionText.text);
				Assert.Equal("Red", smoke.captionText.text);

				// Index 4 is "25%", stored as "25" without the sign; smoke index 3 is "Blue",
				// stored as "BlueSmoke".
				nitro.value = 4;
				smoke.value = 3;
				Assert.Equal("25", Value(game, 10, "FlEqNitroBoost"));
				Assert.Equal("BlueSmoke", Value(game, 10, "template"));
			}
		}

		[Fact]
		public void FuelPanelWithoutNitroBoostStillWritesSmokePick()
		{
			// Only the smoke listener is wired; with no FlEqNitroBoost row the smoke pick must
			// still be written.
			using (var game = Open(10))
			{
				Attrib(game, 10, "template", "RedSmoke");
				var panel = Panel<ComponentConfigFuel>();
				Dropdown(panel, "m_FuelNitroDropdown", "5%", "10%");
				var smoke = Dropdown(panel, "m_SmokeColourDropdown", "None", "White", "Red", "Blue");
				smoke.onValueChanged.AddListener(panel.OnSmokeColourDropdownChanged);
				Enable(game, panel);
				smoke.value = 3;
				Assert.Equal("BlueSmoke", Value(game, 10, "template"));
			}
		}

		/// <summary>
		/// Holds the governor panel's controls so tests can drive them after MakeGovernor wires
		/// them.
		/// </summary>
		private class Governor
		{
			public ComponentConfigGovernor panel;
			public Dropdown mode;
			public SettingsSlider rpm, rpm0, rpm1, rpm2;
			public SettingsSwitch normal;
			public GameObject normalPanel;
		}

		private static Governor MakeGovernor(Game game)
		{
			// Component 11 holds the governor attributes; escdata is JSON with a mode and three
			// RPMs that load into rpm0, rpm1 and rpm2.
			Attribs(game, 11, "FlEqGovMode", "1", "FlEqGovReqHeadRPM", "1800", "escdata", "{\"mode\":1,\"rpm1\":1500,\"rpm2\":1700,\"rpm3\":1900}");
			// Component 19's gearing and engine maximum set the head RPM slider's maximum.
			Attribs(game, 19, "FlEqMainGearTeeth", "120", "FlEqPinionGearTeeth", "12", "EngineMaxRPM", "30000");
			var g = new Governor();
			g.panel = Panel<ComponentConfigGovernor>();
			g.mode = Dropdown(g.panel, "m_GovernorModeDropdown", "Off", "Governor", "Fixed");
			g.rpm = Slider(g.panel, "m_GovernorRpmSlider", 0, 5000);
			g.rpm0 = Slider(g.panel, "m_GovernorRpmSlider0", 0, 5000);
			g.rpm1 = Slider(g.panel, "m_GovernorRpmSlider1", 0, 5000);
			g.rpm2 = Slider(g.panel, "m_GovernorRpmSlider2", 0, 5000);
			g.normal = Child(g.panel.gameObject, "Normal").AddComponent<SettingsSwitch>();
			Game.Set(g.panel, "m_NormalSwitch", g.normal);
			g.normalPanel = Child(g.panel.gameObject, "NormalPanel");
			Game.Set(g.panel, "m_NormalPanel", g.normalPanel);
			Game.Set(g.panel, "m_RpmPanel", Child(g.panel.gameObject, "RpmPanel"));
			g.mode.onValueChanged.AddListener(g.panel.OnGovernorModeChanged);
			// The handlers ignore the value passed with each change and read the sliders
			// themselves.
			foreach (var s in new[] { g.rpm, g.rpm0, g.rpm1, g.rpm2 }) s.valueChanged += v => g.panel.OnGovernorRpmChanged();
			g.normal.valueChanged += v => g.panel.OnNormalSwitchChanged();
			return g;
		}

		private static void ShowDialog(Game game, bool show)
		{
			// Hiding the dialog is when the governor panel writes pending RPM edits; the 0.2 s
			// lets hide or show and any setup finish.
			if (show) UIManager.instance.componentConfig.dialog.Show(); else UIManager.instance.componentConfig.dialog.Hide();
			game.Run(0.2f);
		}

		[Fact]
		public void GovernorPanelLoadsWritesModeAndWritesRpmEditsOnClose()
		{
			using (var game = Open(11))
			{
				// A stored normalMode of "true" starts the normal switch on and its panel shown.
				game.db.SetSetting("normalMode", "true");
				var g = MakeGovernor(game);
				Enable(game, g.panel);
				Assert.Equal(1, g.mode.value);
				Assert.Equal(1800f, g.rpm.GetValueAsFloat());
				// Trace: gear ratio 120 / 12 = 10, head speed 30000 / 10 = 3000, doubled to 6000.
				Assert.Equal(6000f, g.rpm.maxValue); // 30000 / (120 / 12) * 2
				Assert.Equal(new[] { 1500f, 1700f, 1900f }, new[] { g.rpm0, g.rpm1, g.rpm2 }.Select(s => s.GetValueAsFloat()));
				Assert.True(g.normal.isOn);
				Assert.True(g.normalPanel.activeSelf);

				// Slider edits are not written at once: head RPM stays "1800" until the dialog
				// closes.
				g.rpm.slider.value = 2100;
				g.rpm1.slider.value = 1750;
				g.normal.OnPointerClick(new PointerEventData(null));
				Assert.Equal("1800", Value(game, 11, "FlEqGovReqHeadRPM"));
				ShowDialog(game, false);
				Assert.Equal("2100", Value(game, 11, "FlEqGovReqHeadRPM"));
				// With the normal switch turned off, the stored mode becomes 0 along with the rpm2
				// edit.
				Assert.Equal("{\"mode\":0,\"rpm1\":1500,\"rpm2\":1750,\"rpm3\":1900}", Value(game, 11, "escdata"));
				Assert.Contains("\"arg1\":\"0\"", Posted(game, "setEscMode").eventJson);
				Assert.Equal("false", game.db.GetSetting("normalMode", null));

				ShowDialog(game, true);
				Assert.False(g.normal.isOn);
				// Choosing Off writes mode 0, zeroes the head RPM and makes the RPM slider
				// non-interactive.
				g.mode.value = 0;
				Assert.Equal("0", Value(game, 11, "FlEqGovMode"));
				Assert.Equal("0", Value(game, 11, "FlEqGovReqHeadRPM"));
				Assert.Equal(0, g.mode.value);
				Assert.False(g.rpm.slider.interactable);
			}
		}

		[Fact]
		public void GovernorWritesOnCloseOnlyWhenEdited()
		{
			using (var game = Open(11))
			{
				var g = MakeGovernor(game);
				// Closing with no edit posts no setEscMode, creates no normalMode setting and
				// leaves escdata as stored.
				Enable(game, g.panel);
				ShowDialog(game, false);
				Assert.Null(Posted(game, "setEscMode"));
				Assert.False(game.db.HasSetting("normalMode"));
				Assert.Equal("{\"mode\":1,\"rpm1\":1500,\"rpm2\":1700,\"rpm3\":1900}", Value(game, 11, "escdata"));

				ShowDialog(game, true);
				g.rpm2.slider.value = 2000;
				ShowDialog(game, false);
				Assert.NotNull(Posted(game, "setEscMode"));
				// With no normalMode setting the switch starts off, so the close after an rpm2
				// edit stores mode 0 even though escdata held 1.
				Assert.Equal("{\"mode\":0,\"rpm1\":1500,\"rpm2\":1700,\"rpm3\":2000}", Value(game, 11, "escdata"));

				ShowDialog(game, true);
				g.normal.OnPointerClick(new PointerEventData(null));
				ShowDialog(game, false);
				// Turning the switch on is an edit by itself; the close stores mode 1.
				Assert.Equal("{\"mode\":1,\"rpm1\":1500,\"rpm2\":1700,\"rpm3\":2000}", Value(game, 11, "escdata"));
			}
		}

		[Fact]
		public void GovernorSliderMaximumIsStoredTargetWithoutGearing()
		{
			using (var game = Open(11))
			{
				var g = MakeGovernor(game);
				// Deleting component 19's rows removes the gearing, so the slider maximum falls
				// back to the stored target of 1800.
				game.Sql("delete from attribs where configured_model_id = 19");
				Enable(game, g.panel);
				Assert.Equal(1800f, g.rpm.maxValue);
			}
		}

		[Fact]
		public void ChangeRaisedWhileLoadingWritesNothing()
		{
			using (var game = Open(11))
			{
				var g = MakeGovernor(game);
				// Loading mode 1 raises the dropdown's change before the RPM slider is loaded; taken
				// as a user change it would store the slider's 500 as the head RPM.
				g.rpm.SetValue(500);
				Enable(game, g.panel);
				// The extra frames let any late change run; isInitialising false shows setup has
				// finished.
				game.Step(2);
				Assert.Equal(1, g.mode.value);
				Assert.Equal("1800", Value(game, 11, "FlEqGovReqHeadRPM"));
				Assert.False(g.panel.isInitialising);
			}
		}

		[Fact]
		public void MainBladesPanelHidesEditPanelAndSendsGaugeEvents()
		{
			using (var game = Open(12))
			{
				var panel = Panel<ComponentConfigMainBlades>();
				var edit = Child(panel.gameObject, "EditPanel");
				Game.Set(panel, "m_EditPanel", edit);
				var gauge = Child(panel.gameObject, "Gauge").AddComponent<Button>();
				var text = Child(panel.gameObject, "TextGauge").AddComponent<Button>();
				gauge.onClick.AddListener(panel.OnClickShowPitchGauge);
				text.onClick.AddListener(panel.OnClickShowTextPitchGauge);
				Enable(game, panel);
				// Setup hides the edit panel.
				Assert.False(edit.activeSelf);

				gauge.onClick.Invoke();
				text.onClick.Invoke();
				// Each button posts its gauge event with arg1 "true".
				Assert.Contains("\"arg1\":\"true\"", Posted(game, "showPitchGauge").eventJson);
				Assert.Contains("\"arg1\":\"true\"", Posted(game, "showTextPitchGauge").eventJson);
			}
		}

		[Fact]
		public void MotorMountPanelLoadsWithoutWritingBackAndWritesChanges()
		{
			using (var game = Open(12))
			{
				Attrib(game, 12, "FlEqPropSideThrust", "7");
				Attrib(game, 12, "FlEqPropDownThrust", "-2");
				var panel = Panel<ComponentConfigMotorMount>();
				var side = Slider(panel, "m_SideThrustSlider", -5, 5);
				var down = Slider(panel, "m_DownThrustSlider", -5, 5);
				// No listener is wired here, yet changes are written after a frame, so the panel
				// reacts to its own sliders.
				Enable(game, panel);
				game.Step(2);
				// The slider clamps the stored 7 to 5; a write-back would store 5.
				Assert.Equal(5f, side.GetValueAsFloat());
				Assert.Equal(-2f, down.GetValueAsFloat());
				Assert.Equal("7", Value(game, 12, "FlEqPropSideThrust"));

				side.slider.value = 3;
				down.slider.value = -1;
				game.Step();
				Assert.Equal("3", Value(game, 12, "FlEqPropSideThrust"));
				Assert.Equal("-1", Value(game, 12, "FlEqPropDownThrust"));
			}
		}

		private static Dropdown MakePinion(Game game, bool nitro)
		{
			// The "--" entry in PinionSizes is not offered as an option, as the next test checks.
			Attribs(game, 13, "PinionSizes", "10,11,--,12,13,14", "FlEqPinionGearTeeth", "12", "Label", "Pinion");
			// Component 19 supplies gearing, KV, voltage, engine maximum and the nitro flag for
			// the max head RPM recomputation; component 18 carries a voltage too.
			Attribs(game, 19, "FlEqMainGearTeeth", "120", "KV", "500", "FlightVoltage", "11.1", "EngineMaxRPM", "15000", "FlEqNitro", nitro ? "true" : "false");
			Attrib(game, 18, "FlightVoltage", "11.1");
			Attrib(game, 11, "FlEqGovMaxHeadRPM", "0");
			// The same title on model 8 must be left alone when model 7's value is recomputed.
			Attrib(game, 11, "FlEqGovMaxHeadRPM", "0", 8);
			var panel = Panel<ComponentConfigPinion>();
			// The single "1" option is a placeholder that setup replaces with the pinion sizes.
			var teeth = Dropdown(panel, "m_PinionTeethDropdown", "1");
			teeth.onValueChanged.AddListener(panel.OnPinionTeethChanged);
			Enable(game, panel);
			return teeth;
		}

		[Fact]
		public void PinionPanelOffersSizesAndWritesPick()
		{
			using (var game = Open(13))
			{
				var info = UIManager.instance.componentConfig.componentInfo;
				// The info panel's text is wired so the pinion panel's refresh of it can be
				// checked.
				var infoText = Child(info.gameObject, "Text").AddComponent<Text>();
				Game.Set(info, "m_InformationText", infoText);
				var teeth = MakePinion(game, false);
				Assert.Equal(new[] { "10", "11", "12", "13", "14" }, teeth.options.Select(o => o.text));
				// Stored 12 lands at index 2 once "--" is dropped.
				Assert.Equal("12", teeth.captionText.text);
				Assert.Equal("Pinion", Value(game, 13, "Label"));
				Assert.Contains("FlEqPinionGearTeeth: 12", infoText.text);

				// Index 4 is "14"; the label is rebuilt as "14T".
				teeth.value = 4;
				Assert.Equal("14", Value(game, 13, "FlEqPinionGearTeeth"));
				Assert.Equal("14T", Value(game, 13, "Label"));
				Assert.Contains("FlEqPinionGearTeeth: 14", infoText.text);
			}
		}

		[Theory]
		[InlineData(false, "1295")] // 22.2 V * 500 KV / (120 / 14)
		[InlineData(true, "1750")] // 15000 / (120 / 14)
		public void PinionPickRecomputesMaxHeadRpm(bool nitro, string expected)
		{
			using (var game = Open(13))
			{
				var teeth = MakePinion(game, nitro);
				teeth.value = 4;
				Assert.Equal(expected, Value(game, 11, "FlEqGovMaxHeadRPM"));
				Assert.Equal("0", Value(game, 11, "FlEqGovMaxHeadRPM", 8));
			}
		}

		[Fact]
		public void PinionOptionsComeFromReferenceModelWhenNoRowIsSelected()
		{
			// With no row selected, sizes and the current pick come from the reference model's
			// attributes in refdb.
			using (var game = Open(-1))
			{
				int referenceId = game.app.modelController.modelAvatar.modelReferenceId;
				game.db.ExecuteQueryDML("insert into refdb.attribs (title, value, model_id, applied) values ('PinionSizes', '9,10,11', $p0, 'true'), ('FlEqPinionGearTeeth', '10', $p0, 'true')", referenceId);
				var panel = Panel<ComponentConfigPinion>();
				var teeth = Dropdown(panel, "m_PinionTeethDropdown", "1");
				Enable(game, panel);
				Assert.Equal(new[] { "9", "10", "11" }, teeth.options.Select(o => o.text));
				// Stored 10 is index 1 of "9,10,11".
				Assert.Equal(1, teeth.value);
			}
		}

		[Fact]
		public void ServoPanelOffersRatedVoltagesAndStoresPick()
		{
			using (var game = Open(14))
			{
				// Voltages are taken from the "Speed …V" titles; 8V has "--" and is left out.
				Attribs(game, 14, "Speed 4.8V", "0.14", "Speed 6V", "0.11", "Speed 8V", "--", "Voltage", "6.0V");
				var panel = Panel<ComponentConfigServo>();
				var voltage = Dropdown(panel, "m_VoltageDropdown");
				voltage.onValueChanged.AddListener(panel.OnClickServoVoltage);
				Enable(game, panel);
				Assert.Equal(new[] { "4.8V", "6V" }, voltage.options.Select(o => o.text));
				// Stored "6.0V" matches the "6V" option.
				Assert.Equal("6V", voltage.captionText.text);

				voltage.value = 0;
				Assert.Equal("4.8V", Value(game, 14, "Voltage"));
				voltage.value = 1;
				// Choosing "6V" stores "6.0V", while "4.8V" is stored as shown.
				Assert.Equal("6.0V", Value(game, 14, "Voltage"));
			}
		}

		[Fact]
		public void ServoHornPanelWritesBallPositionAndReloadsComponent()
		{
			using (var game = Open(15))
			{
				Attrib(game, 15, "Ball Position", "Middle");
				var panel = Panel<ComponentConfigServoHorn>();
				var ball = Dropdown(panel, "m_ServoHornBallDropdown", "Inner Hole", "Middle Hole", "Outer Hole");
				ball.onValueChanged.AddListener(panel.OnServoHornBallDropdownChange);
				Enable(game, panel);
				// Stored "Middle" is shown as "Middle Hole".
				Assert.Equal("Middle Hole", ball.captionText.text);

				ball.value = 2;
				// "Outer Hole" is stored as "Outer", and changeComponent is posted with the
				// component id and "true".
				Assert.Equal("Outer", Value(game, 15, "Ball Position"));
				Assert.Contains("\"arg1\":\"15\",\"arg2\":\"true\"", Posted(game, "changeComponent").eventJson);
			}
		}

		[Fact]
		public void ComponentInfoShowsSelectedComponentInformationAfterSetup()
		{
			using (var game = Open(16))
			{
				Attribs(game, 16, "Weight", "120", "Make", "Align", "KV", "500", "FlEqNitroBoost", "10");
				Attrib(game, 16, "Colour", "Red", 7, "false");
				Attrib(game, 17, "Model", "Other");
				var info = Panel<ComponentInfo>();
				var text = Child(info.gameObject, "Text").AddComponent<Text>();
				Game.Set(info, "m_InformationText", text);
				var motor = Panel<ComponentConfigMotor>();
				var fuselage = Panel<ComponentConfigFuselage>();
				// The motor and fuselage panels start alongside the info panel to check that
				// several setups together log no exception.
				foreach (var p in new Component[] { info, motor, fuselage }) p.gameObject.SetActive(true);
				game.Step(2);
				// The text stays empty until the setup delay has passed.
				Assert.Equal("", text.text);
				game.Run(0.2f);
				// Only component 16's applied rows appear, in title order; FlEqNitroBoost, the
				// unapplied Colour and component 17's row do not.
				Assert.Equal("KV: 500\nMake: Align\nWeight: 120\n", text.text);
				Assert.DoesNotContain(game.log, l => l.Contains("Exception"));
			}
		}

		[Fact]
		public void UpdateAttribsKeepsQuotedValueOneLiteral()
		{
			using (var game = Open(17))
			{
				Attrib(game, 17, "Label1", "old");
				Attrib(game, 17, "Make", "Align");
				Attrib(game, 18, "Label1", "other component");
				Attrib(game, 17, "Label1", "other model", 8);
				var panel = Panel<ComponentConfigFuselage>();
				// The value contains quotes and a title assignment; it must be stored as one
				// literal and change no other row.
				panel.updateAttribs("Label1", "x', title = 'Make", "true");
				// The write lands after a frame.
				game.Step();
				Assert.Equal("x', title = 'Make", Value(game, 17, "Label1"));
				Assert.Equal("Align", Value(game, 17, "Make"));
				Assert.Equal("other component", Value(game, 18, "Label1"));
				Assert.Equal("other model", Value(game, 17, "Label1", 8));

				panel.updateAttribs("Make", "O'Neil", "true", "tag");
				game.Step();
				Assert.Equal("O'Neil", Value(game, 17, "Make"));
			}
		}

		[Fact]
		public void ConfigurationDialogHidesWhileFullscreenDialogShown()
		{
			using (var game = Open(10))
			{
				var config = UIManager.instance.componentConfig;
				game.Step(2);
				Assert.True(config.dialog.visible);
				var loading = Game.Get<UIDialog>(UIManager.instance, "m_LoadingScreen");
				Game.Set(loading.dialog, "m_IsFullscreen", true);
				// With the loading screen marked fullscreen, showing it hides the configuration
				// dialog and deactivates it.
				UIManager.instance.ShowLoadingScreen();
				game.Step(2);
				Assert.False(config.dialog.visible);
				Assert.False(config.gameObject.activeSelf);
			}
		}
	}
}
