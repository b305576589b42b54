/*
 * Once a level loads, this mod creates a GameObject that draws an FPS box on screen with IMGUI,
 * and it adds a row to the UI panel named SharedInputContainer where the player can rebind the
 * hide key. The static fields on Input are the shared state. Clicking the label sets active, and
 * HUDFPS.OnGUI then takes the next key or an outside click, stores the key under "FPSDisplayInput"
 * and sets shouldUpdate so that Input.Update reloads its text. HUDFPS counts frames in Update,
 * turns them into a reading every half second in a coroutine, and saves its position and hidden
 * state when it is disabled.
 */
using ICities;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;
using System.Collections;
using ColossalFramework.Plugins;


namespace FPSDisplay
{
	public class FPSDisplay : IUserMod
	{
		public string Name {
			get { return "FPS Display"; }
		}

		public string Description {
			get { return "Let's you see the FPS"; }
		}
	}

	public class Loading : LoadingExtensionBase
	{
		/// <summary>
		/// Kept static so that OnLevelUnloading can destroy it. Destroying it disables HUDFPS, and
		/// OnDisable then saves the box state.
		/// </summary>
		public static GameObject gm;

		public override void OnLevelLoaded (LoadMode mode)
		{
			gm = new GameObject ("FPSDisplay");
			gm.AddComponent<HUDFPS> ();

			UIComponent settingsContainer = UIView.Find ("SharedInputContainer", typeof(UIScrollablePanel));
			UIPanel fpsContainer = settingsContainer.AddUIComponent<UIPanel> ();

			fpsContainer.size = new Vector2 (663f, 27f);

			// Both children copy their look in Start from the existing labels "Name" and
			// "Binding", so the row matches the rows around it.
			NameFPS nameFPS = fpsContainer.AddUIComponent<NameFPS> ();
			Input input = fpsContainer.AddUIComponent<Input> ();
		}

		public override void OnLevelUnloading ()
		{
			Object.Destroy (gm);
		}
	}

	public class NameFPS : UILabel
	{
		public override void Start ()
		{
			UILabel settingsLabel = (UILabel)UIView.Find ("Name", typeof(UILabel));

			text = "FPS Display";
			verticalAlignment = settingsLabel.verticalAlignment;
			font = settingsLabel.font;
			textAlignment = settingsLabel.textAlignment;
			position = new Vector3 (15f, -2f, 0);
			size = settingsLabel.size;
		}
	}

	public class Input : UILabel
	{
		/// <summary>
		/// active is true while a click waits for a key. shouldUpdate asks Update to reload the
		/// stored key name once.
		/// </summary>
		public static bool active = false;
		public static bool shouldUpdate;

		public override void Start ()
		{
			UILabel settingsLabel = (UILabel)UIView.Find ("Binding", typeof(UILabel));

			verticalAlignment = settingsLabel.verticalAlignment;
			font = settingsLabel.font;
			eventClick += OnClick;
			backgroundSprite = settingsLabel.backgroundSprite;
			autoSize = false;
			textAlignment = settingsLabel.textAlignment;
			position = settingsLabel.position;
			size = settingsLabel.size;
			textColor = settingsLabel.textColor;

			// Reset for each new level, so the row starts out not capturing and shows the stored
			// key.
			active = false;
			shouldUpdate = true;
		}

		public override void Update ()
		{
			if (shouldUpdate) {
				text = PlayerPrefs.GetString ("FPSDisplayInput", "F8");
				shouldUpdate = false;
			}
		}

		void OnClick (UIComponent component, UIMouseEventParameter eventParam)
		{
			// A second click cancels the capture and brings back the stored key text.
			active = !active;
			if (active)
				text = "Press any Key";
			else
				shouldUpdate = true;
		}
	}

	public class HUDFPS : MonoBehaviour
	{
		bool updateColor = true;
		bool allowDrag = true;
		/// <summary>
		/// Seconds between readings.
		/// </summary>
		float frequency = 0.5f;
		int nbDecimal = 1;
		/// <summary>
		/// Sum of per-frame rates since the last reading.
		/// </summary>
		float accum = 0.0f;
		int frames = 0;
		Color color = Color.white;
		string sFPS = "";
		Rect startRect;
		GUIStyle style;
		/// <summary>
		/// 0 means shown and 1 means hidden. The bound key toggles it.
		/// </summary>
		int hide;

		string win1ToolTip = "";
		Rect tooltipRect;
		float lastUISize;

		void Start ()
		{
			hide = PlayerPrefs.GetInt ("FPSDisplayHide");
			lastUISize = UIView.GetAView ().ratio;

			// Default spot on a 1920x1080 screen: x = 960 + 85.3 = 1045.3, y = 10, width 75,
			// height 50.
			startRect = new Rect (
				PlayerPrefs.GetFloat ("FPSDisplayX", (Camera.current.pixelWidth / 2f + (Camera.current.pixelWidth) / 22.5f)),
				PlayerPrefs.GetFloat ("FPSDisplayY", (float)(Camera.current.pixelHeight) / 108),
				(float)(Camera.current.pixelWidth) / 25.6f,
				(float)(Camera.current.pixelHeight) / 21.6f
			);
			StartCoroutine (FPS ());
		}

		void Update ()
		{
			// Each frame adds its own rate, scaled by game speed. At deltaTime 0.02 and timeScale
			// 1, it adds 50.
			accum += Time.timeScale / Time.deltaTime;
			++frames;

			// lastUISize holds the ratio from the previous frame, set in Start and LateUpdate. On a
			// change the saved position is dropped and the box goes back to its default spot for the
			// current screen.
			if (lastUISize != UIView.GetAView ().ratio) {
				PlayerPrefs.DeleteKey ("FPSDisplayX");
				PlayerPrefs.DeleteKey ("FPSDisplayY");

				startRect = new Rect (
					PlayerPrefs.GetFloat ("FPSDisplayX", (Camera.current.pixelWidth / 2f + (Camera.current.pixelWidth) / 22.5f)),
					PlayerPrefs.GetFloat ("FPSDisplayY", (float)(Camera.current.pixelHeight) / 108),
					(float)(Camera.current.pixelWidth) / 25.6f,
					(float)(Camera.current.pixelHeight) / 21.6f
				);
			}
		}

		void LateUpdate ()
		{
			lastUISize = UIView.GetAView ().ratio;
		}

		IEnumerator FPS ()
		{
			// The first reading waits for a frame, so that at least one frame is counted.
			yield return null;
			while (true) {
				// Example: 25 frames that each add 50 give accum 1250, and 1250 / 25 = 50, shown
				// as "50.0" because nbDecimal is 1.
				float fps = accum / frames;
				sFPS = fps.ToString ("f" + Mathf.Clamp (nbDecimal, 0, 10));
				// A reading of 30 or more is green, above 10 and below 30 is yellow, and 10 or
				// less is red.
				color = (fps >= 30) ? Color.green : ((fps > 10) ? Color.yellow : Color.red);
				accum = 0.0f;
				frames = 0;

				yield return new WaitForSeconds (frequency);
			}
		}

		void OnGUI ()
		{
			Event e = Event.current;

			// While capturing, any key ends the capture. Escape cancels without storing, and in
			// both cases Input reloads its text.
			if (e.isKey && Input.active) {
				if (e.keyCode != KeyCode.Escape)
					PlayerPrefs.SetString ("FPSDisplayInput", e.keyCode.ToString ());
				Input.shouldUpdate = true;
				Input.active = false;
			} else {
				if (e.isMouse && Input.active) {
					Input input = (Input)UIView.Find ("Input", typeof(Input));
					// Only a click outside the Input label's screen rectangle cancels. Clicks
					// inside are left to OnClick.
					if (e.mousePosition.x < input.absolutePosition.x || e.mousePosition.x > input.absolutePosition.x + input.size.x || e.mousePosition.y < input.absolutePosition.y || e.mousePosition.y > input.absolutePosition.y + input.size.y) {
						Input.shouldUpdate = true;
						Input.active = false;
					}
				}
				// Built lazily because GUI.skin can only be used inside OnGUI.
				if (style == null) {
					style = new GUIStyle (GUI.skin.label);
					style.normal.textColor = Color.white;
					style.alignment = TextAnchor.MiddleCenter;
				}

				// Builds an event from the stored key name. A match means the bound key was
				// pressed.
				if (Event.current.Equals (Event.KeyboardEvent (PlayerPrefs.GetString ("FPSDisplayInput", "F8")))) {
				
					if (hide == 0)
						hide = 1;
					else
						hide = 0;
				}

				if (hide == 0) {
					style.normal.textColor = color;
					// Examples: an 800-wide screen gets size 10, and 1024 gets 11. Size 0 uses the
					// skin's default.
					if(Camera.current.pixelWidth <= 800)
						style.fontSize = Camera.current.pixelWidth / 80;
					else if (Camera.current.pixelWidth <= 1200)
						style.fontSize = Camera.current.pixelWidth / 90;
					else
						style.fontSize = 0;
					GUI.color = (updateColor) ? color : Color.white;

					// Keeps the box at least 1 pixel inside every screen edge, so a position saved
					// on a larger screen still shows.
					if (startRect.x <= 1)
						startRect.x = 1;
					if (startRect.x + startRect.width >= Camera.current.pixelWidth - 1)
						startRect.x = Camera.current.pixelWidth - startRect.width - 1;
					if (startRect.y <= 1)
						startRect.y = 1;
					if (startRect.y + startRect.height >= Camera.current.pixelHeight - 1)
						startRect.y = Camera.current.pixelHeight - startRect.height - 1;

					// GUI.Window returns the rectangle as moved by dragging, and OnDisable later
					// saves that position.
					startRect = GUI.Window (0, startRect, DoMyWindow, "");

					if (win1ToolTip != "") {
						tooltipRect = startRect;
						tooltipRect.x += (startRect.width / 4);
						// The hint sits above the box, shifted right by a quarter of its width. If
						// it would cross the top, it moves to the right of the box.
						tooltipRect.y -= (startRect.height / 1.5f);
						tooltipRect.width += style.CalcSize(new GUIContent("Press " + PlayerPrefs.GetString ("FPSDisplayInput", "F8") + " to hide.")).x;
						tooltipRect.height /= 2;

						if (tooltipRect.y <= 1) {
							tooltipRect.y = 1;
							tooltipRect.x += startRect.width;
						}

						if (tooltipRect.x + tooltipRect.width >= Camera.current.pixelWidth - 1)
							tooltipRect.x = Camera.current.pixelWidth - tooltipRect.width - 1;

						GUI.Window (1, tooltipRect, DoMyWindow, "");
					}
				}
			}
		}

		void DoMyWindow (int windowID)
		{
			if (windowID == 1) {
				GUI.Label (new Rect (0, 0, tooltipRect.width, tooltipRect.height), win1ToolTip, style);
			} else {
				string fps = sFPS + " FPS";
				if(Camera.current.pixelWidth <= 800)
					fps = sFPS;
					
				GUI.Label (new Rect (0, 0, startRect.width, startRect.height), fps, style);

				// An empty label over the top quarter carries only a tooltip, so hovering there
				// shows the hide hint.
				GUI.Label (new Rect (0, 0, startRect.width, startRect.height / 4), new GUIContent ("", "Press " + PlayerPrefs.GetString ("FPSDisplayInput", "F8") + " to hide."), style);
				
				// A drag area larger than the window makes the whole window draggable.
				if (allowDrag)
					GUI.DragWindow (new Rect (0, 0, Screen.width, Screen.height));

				// GUI.tooltip is read only on Repaint, when it holds the hovered control's
				// tooltip.
				if (Event.current.type == EventType.Repaint) {
					win1ToolTip = GUI.tooltip;
				}
			}
		}

		/// <summary>
		/// Start reads these keys back the next time the box is created.
		/// </summary>
		void OnDisable ()
		{
			PlayerPrefs.SetFloat ("FPSDisplayX", startRect.x);
			PlayerPrefs.SetFloat ("FPSDisplayY", startRect.y);
			PlayerPrefs.SetInt ("FPSDisplayHide", hide);
		}
	}
}
