/*
 * Checks how simulated mouse, keyboard and screen-size input becomes recorded core calls, plugin
 * events and dialog changes. Each test builds a Game and steps it three frames so the managers
 * exist. It then drives input through Input, EngineLoop.QueueEvent and Screen, and reads
 * game.core.inputRecords, game.posted and UI state. Press sends a key down and up and steps once,
 * so every hotkey check sees its effect on the frame after the key. StartInWorkbench reaches the
 * workbench through the start menu for tests that need that state.
 */
using System.Linq;
using UnityEngine;
using weldetro;
using WeldetroTypes;
using Xunit;

namespace Weldetro.Tests
{
	/// <summary>Input, hotkeys, cursor, screen size and camera mask (ApplicationManager.ScenesAndUpdate.cs/.PluginBridge.cs).</summary>
	public class InputTests
	{
		/// <summary>Queues a key press and its release; OnGUI sees both in the next frame.</summary>
		private static void Press(Game game, KeyCode key, bool shift = false, bool control = false)
		{
			// Both events are queued before the step, so one frame's OnGUI handles the press and
			// the release together; the modifier flags are set on each event so that modified
			// hotkeys match.
			EngineLoop.QueueEvent(new Event { type = EventType.KeyDown, keyCode = key, shift = shift, control = control });
			EngineLoop.QueueEvent(new Event { type = EventType.KeyUp, keyCode = key, shift = shift, control = control });
			game.Step();
		}

		/// <summary>
		/// Keeps the core's recorded input calls of one method name, such as "MouseWheel", in the
		/// order they were made.
		/// </summary>
		private static PluginManager.InputRecord[] Records(Game game, string method)
		{
			return game.core.inputRecords.Where(r => r.method == method).ToArray();
		}

		private static Game StartInWorkbench()
		{
			var game = new Game();
			// Three frames let the managers start before the start menu is clicked.
			game.Step(3);
			int ended = 0;
			// The lambda captures the counter; RunUntil polls it until the load reports its end,
			// and fails after 30 s.
			LoadingManager.loadEnded += () => ended++;
			game.app.ClickStartMenuWorkshop();
			game.RunUntil(() => ended > 0, 30f, "workbench loaded");
			// Two more frames let the application state settle before it is asserted.
			game.Step(2);
			Assert.Equal(ApplicationState.WELDETRO_STATE_WORK_BENCH, game.app.applicationState);
			return game;
		}

		[Fact]
		public void MouseKeysHotkeysAndScreenSizeReachTheCore()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var ui = UIManager.instance;

				// A drag with the left button, then a wheel turn.
				Input.mousePosition = new Vector3(100, 200, 0);
				// One step at the start position, then clearing the records, makes the press the
				// first record, with no earlier move.
				game.Step();
				game.core.inputRecords.Clear();
				// The button is held for two frames without moving; only the first frame may send
				// MousePressed.
				Input.SetMouseButton(0, true);
				game.Step(2);
				Input.mousePosition = new Vector3(130, 180, 0);
				game.Step();
				Input.SetMouseButton(0, false);
				game.Step();
				EngineLoop.QueueEvent(new Event { type = EventType.ScrollWheel, delta = new Vector2(0, -2) });
				game.Step();

				var drag = game.core.inputRecords.ToArray();
				Assert.Equal(new[] { "MousePressed", "MouseMoved", "MouseReleased", "MouseWheel" }, drag.Select(r => r.method));
				// y is flipped against a 720-pixel-high screen, so 200 from the bottom becomes 520
				// from the top; button 0 is the left one.
				Assert.Equal((100f, 720f - 200f, 0), (drag[0].x, drag[0].y, drag[0].button));
				// The move carries the new position and the change since the press, in flipped y:
				// x 130 - 100 = 30, y (720 - 180) - (720 - 200) = 540 - 520 = 20; left is true
				// because the button is still down.
				Assert.Equal((130f, 720f - 180f, 30f, 20f, true), (drag[1].x, drag[1].y, drag[1].dx, drag[1].dy, drag[1].left));
				Assert.Equal((130f, 720f - 180f), (drag[2].x, drag[2].y));
				// The wheel's vertical delta of -2 reaches the core unchanged.
				Assert.Equal(-2f, drag[3].dy);
				game.core.inputRecords.Clear();

				Press(game, KeyCode.D, shift: true, control: true);
				game.Step();
				Assert.True(GLDebug.instance.displayLines);
				Assert.True(game.core.enableDebugDisplay);

				Press(game, KeyCode.F, shift: true, control: true);
				Assert.True(ui.fixedWingDialog.dialog.visible);
				Assert.False(ui.modelEditor.dialog.visible);
				// Control+shift+F opened the fixed-wing dialog and left the model editor closed;
				// shift+M alone opens the editor.
				Press(game, KeyCode.M, shift: true);
				Assert.True(ui.modelEditor.dialog.visible);

				Press(game, KeyCode.F1, shift: true);
				Assert.True(ui.flightRecorder.dialog.visible);
				Assert.True(UIStateManager.instance.isRecorderVisible);

				// Control with M and the arrows posts named events instead of opening dialogs; the
				// filter keeps only the factory-debug names, in posting order.
				Press(game, KeyCode.M, control: true);
				Press(game, KeyCode.RightArrow, control: true);
				Press(game, KeyCode.LeftArrow, control: true);
				Assert.Equal(new[] { "toggleFactoryDebug", "factoryDebugNext", "factoryDebugPrev" },
					game.posted.Where(n => n.StartsWith("toggleFactory") || n.StartsWith("factoryDebug")));

				Press(game, KeyCode.F3, shift: true);
				Assert.True(ui.airFoilPanel.dialog.visible);
				Press(game, KeyCode.Alpha3, shift: true);
				Assert.True(ui.componentSelector.dialog.visible);
				// Shift+3 toggles, so the second press closes the selector again.
				Press(game, KeyCode.Alpha3, shift: true);
				Assert.False(ui.componentSelector.dialog.visible);

				// The logo comes from Resources, 900 ahead of the origin without a ModelStart; once only.
				Press(game, KeyCode.Alpha2, shift: true);
				// The second shift+2 must not add a logo: Assert.Single finds exactly one in the
				// scene.
				Press(game, KeyCode.Alpha2, shift: true);
				var logos = Object.FindObjectsOfType<RotorHeadLogo>();
				Assert.Single(logos);
				Assert.Equal(new Vector3(0, 0, 900), logos[0].transform.position);

				Press(game, KeyCode.Q);
				Assert.True(ui.hud.dialog.visible);
				Press(game, KeyCode.V);
				Assert.True(ui.virtualTransmitter.dialog.visible);
				// V toggles the virtual transmitter, on with the first press and off with the
				// second.
				Press(game, KeyCode.V);
				Assert.False(ui.virtualTransmitter.dialog.visible);

				// Every key, hotkeys too, goes to the core pressed then released.
				var keys = new[] { KeyCode.D, KeyCode.F, KeyCode.M, KeyCode.F1, KeyCode.M, KeyCode.RightArrow, KeyCode.LeftArrow,
					KeyCode.F3, KeyCode.Alpha3, KeyCode.Alpha3, KeyCode.Alpha2, KeyCode.Alpha2, KeyCode.Q, KeyCode.V, KeyCode.V };
				// Hotkeys are forwarded too: 15 presses give 30 records, alternating pressed and
				// released in press order; keyCode is cast back to KeyCode so that the names
				// compare.
				Assert.Equal(keys.SelectMany(k => new[] { "KeyPressed:" + k, "KeyReleased:" + k }),
					game.core.inputRecords.Select(r => r.method + ":" + (KeyCode)r.keyCode));

				// A new screen size: probes, reflections, dialogs and the UI scale follow, then the core is told.
				var probe = new GameObject("Probe").AddComponent<ReflectionProbe>();
				// The probe's renderCount counts its renders; the RealtimeReflection on the same
				// object adds the second render after a resize.
				probe.gameObject.AddComponent<RealtimeReflection>();
				var dialog = new GameObject("Html").AddComponent<HtmlDialog>();
				dialog.align = "top right";
				dialog.size = new Vector2(200, 100);
				// One step before the resize lets the new probe and dialog register at the old
				// screen size.
				game.Step();
				Screen.SetResolution(1920, 1080, false);
				game.Step();
				// The last posted event carries the width and height as string arguments in its
				// JSON, read back into a PluginEvent.
				var resolution = game.core.postedEvents.Last();
				var size = JsonUtility.FromJson<PluginEvent>(resolution.eventJson);
				Assert.Equal(("setResolution", "1920", "1080"), (resolution.eventName, size.arg1, size.arg2));
				// Rendered by UpdateScreenSize, then again by its RealtimeReflection, flagged for a reset.
				Assert.Equal(2, probe.renderCount);
				// A top-right dialog 200 by 100 sits at the screen corner minus half its size:
				// (1920 - 100, 1080 - 50).
				Assert.Equal(new Vector2(1920 - 100, 1080 - 50), dialog.pixelPosition);
				Assert.Equal(1f, UIStateManager.instance.uiScale);
				game.Step(2);
				// After two more frames a second setResolution has been posted, two in all.
				Assert.Equal(2, game.posted.Count(n => n == "setResolution"));
			}
		}

		[Fact]
		public void MouseButtonsAreSentOncePerChangeAndTheWheelNotOverUI()
		{
			using (var game = new Game())
			{
				game.Step(3);
				// The pointer is set before recording starts, so every later record has x 50 and a
				// flipped y of 720 - 60 = 660.
				Input.mousePosition = new Vector3(50, 60, 0);
				game.Step();
				game.core.inputRecords.Clear();

				// The right button (1) held for five frames gives a single MousePressed and marks
				// the user as interacting.
				Input.SetMouseButton(1, true);
				game.Step(5);
				Assert.True(game.app.isUserInteracting);
				// The presses overlap; both buttons are released in one frame, and the left
				// button's release is recorded before the right's.
				Input.SetMouseButton(0, true);
				game.Step(5);
				Input.SetMouseButton(1, false);
				Input.SetMouseButton(0, false);
				game.Step(5);
				Assert.Equal(new[] { "MousePressed:1", "MousePressed:0", "MouseReleased:0", "MouseReleased:1" },
					game.core.inputRecords.Select(r => r.method + ":" + r.button));
				Assert.All(game.core.inputRecords, r => Assert.Equal((50f, 720f - 60f), (r.x, r.y)));

				// Idle for over 3 s: no longer interacting.
				game.Run(4.5f);
				Assert.False(game.app.isUserInteracting);

				// The wheel over the start menu dialog is kept for the UI.
				var rect = UIManager.instance.startMenu.dialog.GetComponent<RectTransform>();
				// The start menu rect is placed under the pointer at (50, 60), 100 by 100, so the
				// next wheel turn happens over UI.
				rect.position = new Vector3(50, 60, 0);
				rect.sizeDelta = new Vector2(100, 100);
				game.Step();
				EngineLoop.QueueEvent(new Event { type = EventType.ScrollWheel, delta = new Vector2(0, 1) });
				game.Step();
				Assert.Empty(Records(game, "MouseWheel"));
				// At x 500 the pointer is off the rect, so the next wheel turn reaches the core,
				// once.
				Input.mousePosition = new Vector3(500, 60, 0);
				game.Step();
				EngineLoop.QueueEvent(new Event { type = EventType.ScrollWheel, delta = new Vector2(0, 1) });
				game.Step();
				Assert.Single(Records(game, "MouseWheel"));
			}
		}

		[Fact]
		public void TheKeyboardLockStopsHotkeysAndKeys()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var hud = UIManager.instance.hud.dialog;
				game.core.inputRecords.Clear();

				// Any positive count locks the keyboard; this test uses 1 and then 0.
				game.app.keyboardLockInputRefCount = 1;
				Press(game, KeyCode.Q);
				Press(game, KeyCode.M, control: true);
				// KeypadPlus would otherwise change the execution mode, as
				// KeypadPlusCyclesTheExecutionModeAndWraps shows; the mode staying at INTERNAL
				// shows the press was blocked.
				Press(game, KeyCode.KeypadPlus);
				Assert.False(hud.visible);
				Assert.DoesNotContain("toggleFactoryDebug", game.posted);
				Assert.Equal(ExecutionMode.EXECUTION_MODE_INTERNAL, game.app.executionMode);
				// Locked keys are not forwarded to the core either.
				Assert.Empty(game.core.inputRecords);

				// A count of zero restores both the hotkeys and the forwarding of keys.
				game.app.keyboardLockInputRefCount = 0;
				Press(game, KeyCode.Q);
				Assert.True(hud.visible);
				Assert.Equal(new[] { "KeyPressed", "KeyReleased" }, game.core.inputRecords.Select(r => r.method));
			}
		}

		[Fact]
		public void RpmKeysAreExclusiveAndClearThrottleHold()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var tx = Transmitter.instance;
				// Comma-joins the names of the active transmitter functions in the transmitter's
				// order, e.g. "RPM1,IdleUp".
				string Active() => string.Join(",", tx.functions.Where(f => f.IsKeyActive()).Select(f => f.name));

				// Each round turns throttle hold on with H and then presses an RPM key; an active
				// list holding only that RPM name shows that the key cleared throttle hold and
				// switched off the other RPM keys.
				foreach (var (key, rpm) in new[] { (KeyCode.Alpha2, "RPM2"), (KeyCode.Alpha3, "RPM3"), (KeyCode.Alpha1, "RPM1") })
				{
					Press(game, KeyCode.H);
					Assert.True(tx.GetTransmitterFunction("ThrottleHold").IsKeyActive());
					Press(game, key);
					Assert.Equal(rpm, Active());
				}

				// H twice turns throttle hold on and off, leaving RPM1 as it was.
				Press(game, KeyCode.H);
				Press(game, KeyCode.H);
				Assert.Equal("RPM1", Active());
				Press(game, KeyCode.H);
				Press(game, KeyCode.I);
				Assert.Equal("RPM1,IdleUp", Active());
				Press(game, KeyCode.H);
				Press(game, KeyCode.N);
				Assert.Equal("RPM1,Normal", Active());

				// The next frame's input state carries the key states in the transmitter's order.
				game.Step();
				// Reads the private m_InputState field by reflection; its functions array begins
				// with one entry per transmitter function, 1 when active and 0 when not.
				var functions = Game.Get<WeldetroInputState>(game.app, "m_InputState").playerInputState.functions;
				Assert.Equal(tx.functions.Select(f => f.IsKeyActive() ? 1f : 0f), functions.Take(tx.functions.Count));
			}
		}

		[Fact]
		public void KeypadPlusCyclesTheExecutionModeAndWraps()
		{
			using (var game = new Game())
			{
				game.Step(3);
				// Starting from mode 0, five presses give 1, 2, 3, then wrap to 0 and go on to 1.
				var modes = new int[5];
				for (int i = 0; i < modes.Length; i++)
				{
					Press(game, KeyCode.KeypadPlus);
					modes[i] = (int)game.app.executionMode;
				}
				Assert.Equal(new[] { 1, 2, 3, 0, 1 }, modes);
			}
		}

		[Fact]
		public void CorePoseIsAppliedInRangeAndHiddenWhileResetting()
		{
			using (var game = StartInWorkbench())
			{
				var mc = game.app.modelController;
				var state = game.core.weldetroState;
				state.modelData.position = new WeldetroVec { x = 1, y = 2, z = 3 };
				state.modelData.orientation = new WeldetroVec { x = 0.1f, y = 0.2f, z = 0.3f, w = 0.9f };
				state.modelData.linearVelocity = new WeldetroVec { x = 4, y = 5, z = 6 };
				state.modelData.angularVelocity = new WeldetroVec { x = 7, y = 8, z = 9 };
				state.modelData.isVisible = 1;
				game.core.weldetroState = state;
				game.Step();
				// The core's position is mirrored on z: (1, 2, 3) becomes (1, 2, -3), and the
				// velocity (4, 5, 6) becomes (4, 5, -6).
				Assert.Equal(new Vector3(1, 2, -3), mc.transform.position);
				// The orientation is mirrored to match: x and y are negated, while z and w are
				// kept.
				Assert.Equal(new Quaternion(-0.1f, -0.2f, 0.3f, 0.9f), mc.transform.rotation);
				Assert.Equal(new Vector3(4, 5, -6), mc.linearVelocity);
				// An angular velocity is mirrored as the rotation is: x and y negated.
				Assert.Equal(new Vector3(-7, -8, 9), mc.angularVelocity);
				Assert.True(mc.modelGameObject.activeSelf);

				// An axis of 100000 or more is dropped, position and rotation each on its own.
				state.modelData.position = new WeldetroVec { x = 7, y = 8, z = -100000 };
				state.modelData.orientation = new WeldetroVec { x = 0, y = 0, z = 0, w = 1 };
				game.core.weldetroState = state;
				game.Step();
				// z of -100000 is out of range, so the whole position stays at the previous (1, 2,
				// -3), while the in-range identity rotation is still applied.
				Assert.Equal(new Vector3(1, 2, -3), mc.transform.position);
				Assert.Equal(new Quaternion(0, 0, 0, 1), mc.transform.rotation);
				state.modelData.position = new WeldetroVec { x = 99999, y = 8, z = 9 };
				// 99999 is just under the limit, so the position is taken; w of 200000 drops the
				// rotation, which stays at the identity from the previous step.
				state.modelData.orientation = new WeldetroVec { x = 0, y = 0, z = 0, w = 200000 };
				game.core.weldetroState = state;
				game.Step();
				Assert.Equal(new Vector3(99999, 8, -9), mc.transform.position);
				Assert.Equal(new Quaternion(0, 0, 0, 1), mc.transform.rotation);

				// A sub-state other than NORMAL is a reset: hidden whatever the core says.
				state.modelData.modelSubState = 1;
				game.core.weldetroState = state;
				game.Step();
				Assert.True(mc.IsResetting());
				Assert.False(mc.modelGameObject.activeSelf);
				// Going back to 0 (NORMAL) shows the model again on the next frame.
				state.modelData.modelSubState = 0;
				game.core.weldetroState = state;
				game.Step();
				Assert.True(mc.modelGameObject.activeSelf);
			}
		}

		[Fact]
		public void CameraMaskFollowsTheWorkbenchAndCursorHidesInFlight()
		{
			using (var game = StartInWorkbench())
			{
				var camera = CameraManager.instance.currentCamera;
				var rtt = camera.gameObject.AddComponent<RenderToTexture>();
				// The private workbench masks are set by reflection to small values, 5 and 7, that
				// the camera's culling mask can be compared with.
				Game.Set(game.app, "workbenchLayers", (LayerMask)5);
				Game.Set(game.app, "workbenchFullscreenLayers", (LayerMask)7);
				// After 1.1 s in the workbench, the camera uses the normal workbench mask and
				// render-to-texture is on.
				game.Run(1.1f);
				Assert.Equal(5, camera.cullingMask);
				Assert.True(rtt.enabled);

				var state = game.core.weldetroState;
				// While the core reports a model loading, the fullscreen mask 7 is used and
				// render-to-texture is switched off.
				state.isModelLoading = 1;
				game.core.weldetroState = state;
				game.Step();
				Assert.Equal(7, camera.cullingMask);
				Assert.False(rtt.enabled);
				// The loading flag is cleared again before the keys are pressed.
				state.isModelLoading = 0;
				game.core.weldetroState = state;

				// On an azerty layout Z, not W, goes to the flight scene.
				game.db.SetSetting("keyboard", "azerty");
				// Under azerty, W does nothing: the state is still the workbench two seconds
				// later.
				Press(game, KeyCode.W);
				game.Run(2f);
				Assert.Equal(ApplicationState.WELDETRO_STATE_WORK_BENCH, game.app.applicationState);
				Press(game, KeyCode.Z);
				game.RunUntil(() => game.app.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT, 10f, "flight");

				// In flight the cursor hides after 3 s without interaction and comes back on a move.
				Cursor.visible = true;
				game.Run(5f);
				Assert.False(Cursor.visible);
				Input.mousePosition = new Vector3(10, 10, 0);
				game.Run(1.1f);
				Assert.True(Cursor.visible);
			}
		}
	}
}
