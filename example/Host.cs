// The start: it plays the game's part. It finds the add-ons in their libraries, creates them, runs
// their lifecycle around the demo city, runs frames from input lines and prints the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ColossalFramework.UI;
using ICities;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Plays the game for one run in this order: construct, LoadMods, LoadLevel, Line per input
    /// line, then Unload. Run does all of that. The constructor resets the stub engine's static
    /// state, so each Host starts from an empty scene at time zero.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// These are assembly names for Assembly.Load. Their order sets the order in which add-ons
        /// are created and then receive lifecycle calls.
        /// </summary>
        public static readonly string[] Libraries = { "AllSpacesUnlockable", "CityDrive", "FPSDisplay", "SimpleClock" };

        readonly TextWriter output;
        public readonly List<IUserMod> mods = new List<IUserMod>();
        public readonly List<LoadingExtensionBase> loadings = new List<LoadingExtensionBase>();
        public readonly List<AreasExtensionBase> areas = new List<AreasExtensionBase>();
        /// <summary>
        /// This starts at the screen centre, (960, 540). The at= and click tokens move it, and
        /// every GUI event of a frame carries it.
        /// </summary>
        Vector2 mouse = new Vector2(Screen.width / 2f, Screen.height / 2f);
        /// <summary>
        /// This counts every frame run, including those from wait and the last one in Unload, and
        /// the screen header prints it.
        /// </summary>
        public int frame;

        public Host(TextWriter output)
        {
            this.output = output;
            Scene.Clear();
            Time.Reset();
            GUI.Reset();
            Input.SetFrame(new KeyCode[0], new Dictionary<string, float>());
            Input.SetFrame(new KeyCode[0], new Dictionary<string, float>());
            PlayerPrefs.Reload();
        }

        // As the game does: every add-on class of the libraries is created; each mod is listed and enabled.
        public void LoadMods()
        {
            // Only public, non-abstract types are considered. Because of the else-if chain, a type
            // counts only once, and a mod is never also registered as an extension.
            foreach (string library in Libraries)
                foreach (Type type in Assembly.Load(library).GetTypes().Where(t => !t.IsAbstract && t.IsPublic))
                {
                    if (typeof(IUserMod).IsAssignableFrom(type))
                    {
                        IUserMod mod = (IUserMod)Activator.CreateInstance(type);
                        mods.Add(mod);
                        output.WriteLine("mod: " + mod.Name + " - " + mod.Description);
                        // This is called only if the type has a public parameterless OnEnabled.
                        // Otherwise the null-conditional skips it.
                        type.GetMethod("OnEnabled", Type.EmptyTypes)?.Invoke(mod, null);
                    }
                    else if (typeof(LoadingExtensionBase).IsAssignableFrom(type)) loadings.Add((LoadingExtensionBase)Activator.CreateInstance(type));
                    else if (typeof(AreasExtensionBase).IsAssignableFrom(type)) areas.Add((AreasExtensionBase)Activator.CreateInstance(type));
                }
        }

        public void LoadLevel(LoadMode mode)
        {
            // Loading extensions get OnCreated before the city exists, area extensions only after
            // it is loaded, and OnLevelLoaded comes last.
            foreach (LoadingExtensionBase l in loadings) l.OnCreated(new LoadingWrapper());
            DemoCity.Load();
            foreach (AreasExtensionBase a in areas) a.OnCreated(new AreasWrapper());
            foreach (LoadingExtensionBase l in loadings) l.OnLevelLoaded(mode);
        }

        public void Unload()
        {
            foreach (LoadingExtensionBase l in loadings) l.OnLevelUnloading();
            // Destroys requested in OnLevelUnloading are carried out, with their OnDestroy calls,
            // before OnReleased runs.
            Scene.FlushDestroy();
            foreach (LoadingExtensionBase l in loadings) l.OnReleased();
            foreach (IUserMod mod in mods) mod.GetType().GetMethod("OnDisabled", Type.EmptyTypes)?.Invoke(mod, null);
            // A last empty frame lets the state after disabling show in the printed screen.
            Frame(new string[0]);
        }

        // Runs every line of the input; at its end unloads and prints the screen.
        public void Run(TextReader input, LoadMode mode = LoadMode.NewGame)
        {
            LoadMods();
            LoadLevel(mode);
            string line;
            while ((line = input.ReadLine()) != null) Line(line);
            Unload();
            PrintScreen();
        }

        /// <summary>
        /// A quoted run, with an optional key= prefix, stays one token, so click="Drive car"
        /// becomes one token. Line later strips the quotes, giving click=Drive car.
        /// </summary>
        static readonly Regex Token = new Regex("(\\w+=)?\"[^\"]*\"|\\S+");

        public void Line(string line)
        {
            // A comment starts at a # that begins a word outside quotes (click=Name#2 numbers a match).
            string text = Regex.Replace(line, "^((?:[^\"#]|\"[^\"]*\"|(?<=\\S)#)*)(?:(?<!\\S)#.*)?$", "$1").Trim();
            if (text.Length == 0) return;
            if (text == "show") { PrintScreen(); return; }
            Match wait = Regex.Match(text, "^wait\\s+(\\d+)$");
            if (wait.Success)
            {
                // wait 3 runs three empty frames, and wait 0 runs none.
                for (int i = int.Parse(wait.Groups[1].Value); i > 0; i--) Frame(new string[0]);
                return;
            }
            Frame(Token.Matches(text).Select(m => m.Value.Replace("\"", "")).ToArray());
        }

        // One frame of input tokens: what is held and the axes, clicks and settings before Update,
        // the GUI events (keys and mouse first, a repaint last), then the frame.
        public void Frame(string[] tokens)
        {
            var held = new List<KeyCode>();
            var axes = new Dictionary<string, float>();
            var actions = new List<Action>();
            var events = new List<Event>();
            foreach (string token in tokens)
            {
                int eq = token.IndexOf('=');
                // The split is at the first =, so set=UISlider#2:0.5 gives the key set and the
                // value UISlider#2:0.5.
                string key = eq < 0 ? token : token.Substring(0, eq), value = eq < 0 ? "" : token.Substring(eq + 1);
                switch (key)
                {
                    case "mouse0": held.Add(KeyCode.Mouse0); break;
                    case "mouse1": held.Add(KeyCode.Mouse1); break;
                    case "mx": axes["Mouse X"] = Number(value); break;
                    case "my": axes["Mouse Y"] = Number(value); break;
                    case "wheel": axes["Mouse ScrollWheel"] = Number(value); break;
                    // at=x,y sets the mouse. Fewer than two numbers throws.
                    case "at": float[] xy = Numbers(value); mouse = new Vector2(xy[0], xy[1]); break;
                    case "dt": Time.deltaTime = Number(value); break;
                    // Clicks, sets and selections are deferred until after Input.SetFrame, so UI
                    // handlers see this frame's held keys and axes. They then run in token order.
                    case "click": actions.Add(() => Click(value, events)); break;
                    case "set": actions.Add(() => Set(value)); break;
                    // This takes effect at once, before any deferred action.
                    case "hover": ToolBase.mouseInstance = Instance(value); break;
                    case "select": actions.Add(() => WorldInfoPanel.Open(Instance(value))); break;
                    default:
                        // Any other token must parse as a KeyCode, such as W or Space. An unknown
                        // word stops the run with an exception.
                        if (!Enum.TryParse(token, out KeyCode code)) throw new ArgumentException("unknown input: " + token);
                        held.Add(code);
                        break;
                }
            }
            Input.SetFrame(held, axes);
            foreach (Action a in actions) a();
            // Only keys that Input reports as newly pressed become events. Codes from Mouse0 up
            // become mouse buttons, so Mouse1 gives button 1. Any MouseDown events added by click=
            // actions already precede these.
            foreach (KeyCode k in held.Where(Input.IsNewlyPressed))
            {
                if (k >= KeyCode.Mouse0) events.Add(new Event { type = EventType.MouseDown, button = k - KeyCode.Mouse0, mousePosition = mouse });
                else events.Add(new Event { type = EventType.KeyDown, keyCode = k });
            }
            // The repaint comes last, so OnGUI draws after handling this frame's key and mouse
            // events.
            events.Add(new Event { type = EventType.Repaint, mousePosition = mouse });
            Scene.RunFrame(events);
            frame++;
        }

        // building:<id>, segment:<id>, vehicle:<id>, citizen:<id>, animal:<id> (a citizen instance) or none.
        static InstanceID Instance(string spec)
        {
            // none gives the default, empty id.
            InstanceID id = default(InstanceID);
            string[] parts = spec.Split(':');
            if (parts[0] == "none") return id;
            // A spec without a colon throws here. Ids for 16-bit object kinds are cast to ushort.
            uint n = uint.Parse(parts[1]);
            switch (parts[0])
            {
                case "building": id.Building = (ushort)n; break;
                case "segment": id.NetSegment = (ushort)n; break;
                case "vehicle": id.Vehicle = (ushort)n; break;
                case "citizen": id.Citizen = n; break;
                case "animal": id.CitizenInstance = (ushort)n; break;
                default: throw new ArgumentException("unknown object: " + spec);
            }
            return id;
        }

        /// <summary>
        /// The invariant culture makes 0.5 parse the same on every system locale.
        /// </summary>
        static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        static float[] Numbers(string s) { return s.Split(',').Select(Number).ToArray(); }

        static string Text(UIComponent c) { return c is UITextComponent t ? t.text : null; }

        // The n-th visible component whose text or name matches.
        public UIComponent FindVisible(Func<UIComponent, bool> match, int n)
        {
            UIView view = UIView.GetAView();
            // n counts from 1. The result is null when there is no view or fewer than n matches.
            return view?.All().Where(c => c.isShown && match(c)).Skip(n - 1).FirstOrDefault();
        }

        static (string, int) Numbered(string spec)
        {
            int at = spec.LastIndexOf('#');
            // The split is at the last #, so Name#2 gives (Name, 2) and A#B#3 gives (A#B, 3). A
            // non-number after # throws.
            return at < 0 ? (spec, 1) : (spec.Substring(0, at), int.Parse(spec.Substring(at + 1)));
        }

        void Click(string spec, List<Event> events)
        {
            var (what, n) = Numbered(spec);
            UIComponent c = FindVisible(x => Text(x) == what || x.name == what, n) ?? throw new ArgumentException("nothing visible to click: " + spec);
            // The mouse moves to the component's centre, so this frame's later events carry that
            // point.
            mouse = new Vector2(c.absolutePosition.x + c.width / 2, c.absolutePosition.y + c.height / 2);
            c.SimulateClick();
            // The handler runs through SimulateClick, and a MouseDown event is also queued so
            // OnGUI code sees the click.
            events.Add(new Event { type = EventType.MouseDown, button = 0, mousePosition = mouse });
        }

        void Set(string spec)
        {
            // The form is Type#n:value, so set=UISlider#2:0.75 sets the second visible slider. A
            // spec without a colon throws.
            int colon = spec.IndexOf(':');
            var (type, n) = Numbered(spec.Substring(0, colon));
            string value = spec.Substring(colon + 1);
            UIComponent c = FindVisible(x => x.GetType().Name == type, n) ?? throw new ArgumentException("nothing visible to set: " + spec);
            // A component of any other type is found but left unchanged.
            if (c is UISlider slider) slider.value = Number(value);
            else if (c is UIListBox list) list.selectedIndex = int.Parse(value);
            else if (c is UIColorField field)
            {
                float[] rgb = Numbers(value);
                // Alpha is always 1, and the value gives only red, green and blue.
                field.selectedColor = new Color(rgb[0], rgb[1], rgb[2], 1f);
            }
        }

        /// <summary>
        /// Adding 0.0 turns a negative zero from rounding into positive zero, so -0.04 prints 0.0
        /// rather than -0.0.
        /// </summary>
        static string F(Vector3 v) { return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", Math.Round(v.x, 1) + 0.0, Math.Round(v.y, 1) + 0.0, Math.Round(v.z, 1) + 0.0); }

        public void PrintScreen() { output.Write(ScreenText()); }

        public string ScreenText()
        {
            var s = new System.Text.StringBuilder();
            var inv = CultureInfo.InvariantCulture;
            s.AppendLine("== screen, frame " + frame + " ==");
            Camera cam = Camera.main;
            if (cam != null)
                s.AppendLine(string.Format(inv, "camera: position {0} angles {1} fov {2:0.0} near {3:0.00} overview {4}", F(cam.transform.position), F(cam.transform.eulerAngles), cam.fieldOfView, cam.nearClipPlane,
                    cam.GetComponent<CameraController>()?.enabled == true ? "on" : "off"));
            s.AppendLine("cursor: " + (Cursor.visible ? "visible" : "hidden"));
            UIView view = UIView.GetAView();
            if (view != null)
                foreach (UIComponent c in view.All().Where(c => c.isShown))
                {
                    string value = Text(c) != null ? " \"" + Text(c).Replace("\n", "\\n") + "\"" : "";
                    // Later checks override earlier ones. An icon-only button therefore prints its
                    // sprite name, and sliders, checkboxes, lists and colour fields print their
                    // state instead of text.
                    if (c is UIButton bt && string.IsNullOrEmpty(bt.text) && bt.normalFgSprite != null) value = " [" + bt.normalFgSprite + "]";
                    if (c is UISlider sl) value = " value " + sl.value.ToString("0.##", inv);
                    if (c is UICheckBox cb) value = cb.isChecked ? " [x]" : " [ ]";
                    if (c is UIListBox lb) value = " selected " + (lb.selectedIndex >= 0 ? "\"" + lb.items[lb.selectedIndex] + "\"" : "none");
                    if (c is UIColorField cf) value = " colour " + cf.selectedColor;
                    s.AppendLine("ui: " + c.GetType().Name + " " + c.name + value + " at " + F(c.absolutePosition));
                }
            foreach (GUI.DrawnLabel l in GUI.drawn)
                s.AppendLine(string.Format(inv, "label: \"{0}\" {1} at ({2:0.0}, {3:0.0}){4}", l.text, l.color, l.rect.x, l.rect.y, string.IsNullOrEmpty(l.tooltip) ? "" : " tooltip \"" + l.tooltip + "\""));
            s.AppendLine("tool: " + (ToolBase.current == null ? "none" : ToolBase.current.GetType().Name));
            // This lists every MeshFilter, including inactive ones. The point count halves the
            // vertex count, because PathMeshBuilder makes two vertices a point.
            foreach (MeshFilter m in UnityEngine.Object.FindObjectsOfType<MeshFilter>(true))
                s.AppendLine(string.Format(inv, "path mesh: {0} {1} {2} points {3} height {4:0.0}", m.name, m.gameObject.activeInHierarchy ? "active" : "inactive",
                    m.GetComponent<MeshRenderer>().material.color, m.mesh.vertices.Length / 2, m.transform.position.y));
            if (view != null)
                foreach (UITextureSprite sprite in view.All().OfType<UITextureSprite>().Where(c => c.isShown))
                    if (sprite.texture is RenderTexture rt)
                        foreach (var r in rt.rendered) s.AppendLine("preview: " + r.Key + " " + r.Value);
            s.AppendLine("visible vehicles: " + RenderManager.visibleVehicles);
            foreach (ushort id in RenderManager.visibleVehicleIds)
            {
                Vehicle v = VehicleManager.instance.m_vehicles.m_buffer[id];
                s.AppendLine(string.Format(inv, "vehicle {0} {1} \"{2}\" at {3} speed {4:0.00}", id, v.Info.name,
                    InstanceManager.instance.GetName(new InstanceID { Vehicle = id }), F(v.GetLastFramePosition()), v.GetLastFrameVelocity().magnitude));
            }
            GameAreaManager areaManager = Scene.FindExact<GameAreaManager>();
            // This is printed only when a GameAreaManager exists in the scene.
            if (areaManager != null) s.AppendLine("areas: " + areaManager.m_areaCount + " unlocked, the city may unlock " + areaManager.m_maxAreaCount);
            return s.ToString();
        }
    }

    /// <summary>
    /// An empty implementation, passed to each loading extension's OnCreated.
    /// </summary>
    public class LoadingWrapper : ILoading { }
}
