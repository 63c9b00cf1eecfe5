/*
 * Draws an IMGUI window over the game with tabs that edit the Studio effect stack, browse and
 * create .hlsl shader files, edit shader code, load and save presets, override post-processing
 * settings, change engine rendering settings, and show settings and help. Draw must be called from
 * an OnGUI pass. It builds the skin and styles lazily in InitStyles, scales the whole UI with a
 * GUI matrix, and runs GUI.Window, whose callback DrawWindow draws exactly one tab method per
 * pass. The tab methods change Studio state (Stack, Lib, presets, rendering and Unity FX settings)
 * and set S.Dirty after edits. State shared across tabs includes scroll positions, the numBuf text
 * buffers keyed by control name, the two-click delete confirmation, and the code editor's cached
 * text, line numbers and width. Warning 0618 (use of obsolete members) is silenced for the whole
 * file.
 */
#pragma warning disable 0618
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Path = System.IO.Path;

namespace ShaderStudio
{
    /// <summary>
    /// The UI: an editor window with tabs (Effects, Library, Code Editor,
    /// Presets, Unity FX, Rendering, Settings &amp; Help).
    /// </summary>
    public class StudioUI
    {
        /// <summary>
        /// The Studio whose state the tabs read and write; set once in the constructor and never
        /// replaced.
        /// </summary>
        private readonly Studio S;
        /// <summary>
        /// Index into Tabs; 0 to 5 pick a specific tab in DrawWindow's switch, and any other value
        /// falls to the default case, Settings &amp; Help.
        /// </summary>
        private int tab;
        /// <summary>
        /// Window rectangle in unscaled UI units, before the scale matrix; Draw clamps it each
        /// frame, GUI.Window moves it and the corner grip resizes it.
        /// </summary>
        private Rect win = new Rect(60, 60, 1000, 700);

        /// <summary>
        /// The order must match the switch in DrawWindow: clicking button i sets tab to i, which
        /// selects case i.
        /// </summary>
        private static readonly string[] Tabs = { "Effects", "Library", "Code Editor", "Presets", "Unity FX", "Rendering", "Settings & Help" };

        // ------------------------------------------------------------- styles
        private GUISkin skin;
        /// <summary>
        /// Built once from the cloned skin in InitStyles, except codeStyle and lineNoStyle, which
        /// are rebuilt whenever the editor font size changes.
        /// </summary>
        private GUIStyle hStyle, h2Style, smallStyle, dimStyle, codeStyle, lineNoStyle, errStyle, okStyle, warnStyle;
        private GUIStyle tabOn, tabOff, panel, card, toastStyle, titleStyle, chipStyle;
        /// <summary>
        /// A 1x1 white texture that ColorRow tints through GUI.color to draw colour swatches.
        /// </summary>
        private Texture2D white;
        /// <summary>
        /// OS font for the code editor, created at monoSize; null when font creation threw.
        /// </summary>
        private Font mono;
        /// <summary>
        /// The font size the code styles were last built for; InitStyles compares it with
        /// S.EditorFontSize to detect a change.
        /// </summary>
        private int monoSize;

        // toast
        private string toastText;
        /// <summary>
        /// Deadline in unscaled time, so the toast still times out while the game's time scale is
        /// zero.
        /// </summary>
        private float toastUntil;

        // scroll positions
        private Vector2 scStack, scLib, scEdit, scErr, scPresets, scFx, scRender, scHelp, scPick;

        // window resize grip (drag the corner to resize the window)
        private bool resizing;
        /// <summary>
        /// Screen-space mouse position when the grip was grabbed; the drag size is measured from
        /// here rather than step by step.
        /// </summary>
        private Vector2 resizeStart;
        /// <summary>
        /// Snapshot of win at the moment of the grab, the base that drag offsets are added to.
        /// </summary>
        private Rect resizeWin;

        // two-click delete confirmation
        private string confirmDelete;
        /// <summary>
        /// confirmDelete holds the key of the item armed for deletion ("__stack", an asset id or a
        /// preset path); a second click only deletes if it comes before this time, 3 seconds after
        /// the first.
        /// </summary>
        private float confirmUntil;

        /// <summary>
        /// Text typed into SliderRow boxes, keyed by control name; kept while that box has focus so
        /// partial input such as "0." is not replaced by the formatted value on the next frame.
        /// </summary>
        private readonly Dictionary<string, string> numBuf = new Dictionary<string, string>();
        /// <summary>
        /// Library filter text; matched case-insensitively against name, description and category.
        /// </summary>
        private string search = "";
        /// <summary>
        /// Library category filter; "All" and "Yours" are pseudo-categories handled in DrawLibrary,
        /// any other value must equal an asset's category.
        /// </summary>
        private string category = "All";
        private string newShaderName = "My Shader";

        // editor state
        private string edId;
        /// <summary>
        /// Editor buffer; it may differ from the asset's saved source while edDirty is true.
        /// </summary>
        private string edText = "";
        private string edLineNumbers = "";          // cached "1\n2\n3..." (rebuilt on load/typing)
        private bool edDirty;
        /// <summary>
        /// -1 marks the cached line numbers and widest-line width as stale; DrawEditor rebuilds
        /// them on its next pass.
        /// </summary>
        private int edLineCount = -1;
        /// <summary>
        /// Minimum width of the text area, so long lines make the scroll view scroll sideways
        /// instead of being squeezed.
        /// </summary>
        private float edMaxWidth = 600;
        /// <summary>
        /// Whether the shader picker list is shown above the editor.
        /// </summary>
        private bool edPicker;

        // presets
        private string presetName = "My Preset", presetDesc = "";
        /// <summary>
        /// Passed to S.SavePreset to choose whether rendering and Unity FX settings go into the
        /// saved preset.
        /// </summary>
        private bool presetIncRendering = true, presetIncUnity = true;

        // unity fx
        private readonly HashSet<string> fxExpanded = new HashSet<string>();

        /// <summary>
        /// Only stores the Studio; styles are built later, on the first Draw, because GUI.skin is
        /// only available inside OnGUI.
        /// </summary>
        public StudioUI(Studio s) { S = s; }

        /// <summary>
        /// Shows a message at the bottom of the screen for 4 seconds and also logs it; a new toast
        /// replaces the one showing.
        /// </summary>
        public void Toast(string msg)
        {
            toastText = msg;
            toastUntil = Time.unscaledTime + 4f;
            Plugin.Log.LogInfo(msg);
        }

        /// <summary>
        /// Makes a 1x1 texture of one colour; styles stretch it as a flat background.
        /// HideAndDontSave keeps it out of the hierarchy and from being unloaded with scenes.
        /// </summary>
        private static Texture2D Tex(Color c)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Called at the start of every Draw. It returns early unless the skin is missing, the font
        /// is missing, or the configured font size differs from monoSize. If font creation failed,
        /// mono stays null, so the font part runs again on the next call.
        /// </summary>
        private void InitStyles()
        {
            if (skin != null && mono != null && monoSize == S.EditorFontSize.Value) return;

            if (skin == null)
            {
                // The game's skin is copied rather than edited, and Draw swaps the copy in only
                // for its own drawing, so other GUI code keeps the original look.
                skin = UnityEngine.Object.Instantiate(GUI.skin);
                skin.hideFlags = HideFlags.HideAndDontSave;
                white = Tex(Color.white);
                var panelC = Tex(new Color(0.08f, 0.085f, 0.10f, 0.97f));
                var btn = Tex(new Color(0.20f, 0.21f, 0.25f, 1f));
                var btnH = Tex(new Color(0.27f, 0.29f, 0.35f, 1f));
                var btnOn = Tex(new Color(0.18f, 0.45f, 0.75f, 1f));
                var field = Tex(new Color(0.05f, 0.055f, 0.065f, 1f));
                var acc = Tex(new Color(0.22f, 0.55f, 0.95f, 1f));

                // onNormal is the focused window's state, so both get the same background and the
                // window does not change colour on focus.
                skin.window.normal.background = panelC;
                skin.window.onNormal.background = panelC;
                // The 30-unit top padding leaves room for the title label and close button that
                // DrawWindow places at y 4 to 5.
                skin.window.padding = new RectOffset(10, 10, 30, 10);
                skin.box.normal.background = Tex(new Color(0.13f, 0.135f, 0.16f, 1f));
                skin.box.normal.textColor = new Color(0.85f, 0.87f, 0.9f);

                // Text colours and size shared by buttons and toggles; backgrounds are set
                // separately below because toggles keep the skin's check box images.
                foreach (var st in new[] { skin.button, skin.toggle })
                {
                    st.normal.textColor = new Color(0.88f, 0.90f, 0.94f);
                    st.hover.textColor = Color.white;
                    st.active.textColor = Color.white;
                    st.onNormal.textColor = Color.white;
                    st.onHover.textColor = Color.white;
                    st.fontSize = 13;
                }
                // The on states also mark the selected cell of SelectionGrid rows and the selected
                // tab.
                skin.button.normal.background = btn;
                skin.button.hover.background = btnH;
                skin.button.active.background = btnOn;
                skin.button.onNormal.background = btnOn;
                skin.button.onHover.background = btnOn;
                skin.button.border = new RectOffset(2, 2, 2, 2);

                skin.textField.normal.background = field;
                skin.textField.focused.background = field;
                skin.textField.hover.background = field;
                skin.textField.normal.textColor = new Color(0.9f, 0.92f, 0.95f);
                skin.textField.focused.textColor = Color.white;
                skin.textArea.normal.background = field;
                skin.textArea.focused.background = field;
                skin.textArea.hover.background = field;
                skin.textArea.normal.textColor = new Color(0.9f, 0.92f, 0.95f);
                skin.textArea.focused.textColor = Color.white;

                skin.label.normal.textColor = new Color(0.85f, 0.87f, 0.9f);
                skin.label.fontSize = 13;
                // Labels do not wrap by default; smallStyle turns wrapping back on for paragraphs.
                skin.label.wordWrap = false;
                skin.horizontalSlider.normal.background = field;
                skin.horizontalSliderThumb.normal.background = acc;
                skin.horizontalSliderThumb.hover.background = btnOn;
                skin.horizontalSliderThumb.active.background = Tex(new Color(0.5f, 0.75f, 1f));
                skin.verticalScrollbar.normal.background = field;
                skin.verticalScrollbarThumb.normal.background = btnH;
                skin.horizontalScrollbar.normal.background = field;
                skin.horizontalScrollbarThumb.normal.background = btnH;

                // Text styles derived from the label style; each copy gets its own colour so later
                // changes to one do not affect the others.
                titleStyle = new GUIStyle(skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
                titleStyle.normal.textColor = new Color(0.55f, 0.8f, 1f);
                hStyle = new GUIStyle(skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };
                hStyle.normal.textColor = Color.white;
                h2Style = new GUIStyle(skin.label) { fontSize = 13, fontStyle = FontStyle.Bold };
                h2Style.normal.textColor = new Color(0.75f, 0.85f, 1f);
                smallStyle = new GUIStyle(skin.label) { fontSize = 12, wordWrap = true };
                smallStyle.normal.textColor = new Color(0.7f, 0.72f, 0.76f);
                // Same look as smallStyle but without wrapping, for one-line hints and chips.
                dimStyle = new GUIStyle(smallStyle) { wordWrap = false };
                dimStyle.normal.textColor = new Color(0.55f, 0.57f, 0.62f);
                errStyle = new GUIStyle(smallStyle);
                errStyle.normal.textColor = new Color(1f, 0.45f, 0.40f);
                okStyle = new GUIStyle(dimStyle);
                okStyle.normal.textColor = new Color(0.45f, 0.9f, 0.5f);
                warnStyle = new GUIStyle(smallStyle);
                warnStyle.normal.textColor = new Color(1f, 0.8f, 0.35f);

                // Tab buttons have a fixed 28-unit height; tabOn is the same style with the
                // pressed background, used for the selected tab.
                tabOff = new GUIStyle(skin.button) { fontSize = 13, fixedHeight = 28 };
                tabOn = new GUIStyle(tabOff);
                tabOn.normal.background = btnOn; tabOn.hover.background = btnOn;
                tabOn.normal.textColor = Color.white;

                // panel wraps toolbars and side panels, card wraps each list entry; they differ
                // only in padding and margins.
                panel = new GUIStyle(skin.box) { padding = new RectOffset(8, 8, 6, 6), margin = new RectOffset(2, 2, 2, 4) };
                card = new GUIStyle(skin.box) { padding = new RectOffset(8, 8, 6, 8), margin = new RectOffset(0, 4, 2, 6) };
                chipStyle = new GUIStyle(dimStyle) { fontSize = 11 };
                chipStyle.normal.textColor = new Color(0.6f, 0.75f, 0.95f);

                // Also used by Draw for the tooltip box that follows the mouse.
                toastStyle = new GUIStyle(skin.box) { fontSize = 14, alignment = TextAnchor.MiddleCenter,
                    padding = new RectOffset(14, 14, 8, 8), wordWrap = true };
                toastStyle.normal.textColor = Color.white;
            }

            // Recorded before the font is built, so a failed font still counts as built for this
            // size apart from the mono null check above.
            monoSize = S.EditorFontSize.Value;
            // The code styles change size, so the editor measures its widest line again.
            edLineCount = -1;
            try
            {
                // The first installed font from this list is used. If creation throws, codeStyle
                // gets a null font and falls back to the skin's default. The font of the old size
                // is destroyed first.
                if (mono != null) UnityEngine.Object.Destroy(mono);
                mono = Font.CreateDynamicFontFromOSFont(
                    new[] { "Consolas", "Cascadia Mono", "Courier New", "Lucida Console" }, monoSize);
            }
            catch { mono = null; }

            // richText is off so shader code containing angle brackets shows literally, and
            // wrapping is off so edMaxWidth and the scroll view handle long lines.
            codeStyle = new GUIStyle(skin.textArea)
            {
                font = mono, fontSize = monoSize, wordWrap = false, richText = false,
                padding = new RectOffset(6, 6, 4, 4),
            };
            codeStyle.normal.textColor = new Color(0.86f, 0.9f, 0.86f);
            codeStyle.focused.textColor = new Color(0.9f, 0.95f, 0.9f);

            // Same font, size and 4-unit top padding as codeStyle, so each number lines up with
            // its code row.
            lineNoStyle = new GUIStyle(skin.label)
            {
                font = mono, fontSize = monoSize, alignment = TextAnchor.UpperRight,
                padding = new RectOffset(0, 6, 4, 4), wordWrap = false,
            };
            lineNoStyle.normal.textColor = new Color(0.4f, 0.43f, 0.5f);
        }

        // -----------------------------------------------------------------
        // main draw
        // -----------------------------------------------------------------

        public void Draw()
        {
            // Run every pass; it returns at once unless something needs building.
            InitStyles();
            // The previous skin and matrix are restored at the end of Draw so GUI code drawn after
            // this window is not scaled or restyled.
            var prevSkin = GUI.skin;
            var prevMatrix = GUI.matrix;
            GUI.skin = skin;

            // UI scale
            float sc = Mathf.Clamp(S.UIScale.Value, 0.6f, 2.5f);
            // All layout below is in unscaled units: sw and sh are the screen size divided by the
            // scale. For example, a 1920x1080 screen at scale 1.5 gives 1280x720 units.
            GUI.matrix = Matrix4x4.Scale(new Vector3(sc, sc, 1f));
            float sw = Screen.width / sc, sh = Screen.height / sc;

            // keep window on screen
            win.width = Mathf.Clamp(win.width, 640f, sw);
            // The window is kept at least 640x400 and at most the screen size, then moved so it
            // stays fully inside the screen.
            win.height = Mathf.Clamp(win.height, 400f, sh);
            win.x = Mathf.Clamp(win.x, 0f, sw - win.width);
            win.y = Mathf.Clamp(win.y, 0f, sh - win.height);

            // Fixed window id; GUI.Window returns the rectangle after any drag, which is stored
            // back so the new position persists.
            win = GUI.Window(23251, win, DrawWindow, "");

            // tooltip follower
            if (!string.IsNullOrEmpty(GUI.tooltip))
            {
                // When any control has set GUI.tooltip, a box with its text follows the mouse 16
                // units right and 18 down, wrapped to at most 420 wide and pushed left to stay 4
                // units inside the right edge.
                var m = Event.current.mousePosition;
                var content = new GUIContent(GUI.tooltip);
                var sz = toastStyle.CalcSize(content);
                sz.x = Mathf.Min(sz.x, 420f);
                var h = toastStyle.CalcHeight(content, sz.x);
                GUI.Box(new Rect(Mathf.Min(m.x + 16f, sw - sz.x - 4f), m.y + 18f, sz.x, h), content, toastStyle);
            }

            if (toastText != null && Time.unscaledTime < toastUntil)
            {
                // Toast box, 520 by 44 units, centred horizontally and 70 units above the bottom
                // of the screen.
                GUI.Box(new Rect(sw * 0.5f - 260f, sh - 70f, 520f, 44f), toastText, toastStyle);
            }

            // Restored in the reverse order of setup.
            GUI.matrix = prevMatrix;
            GUI.skin = prevSkin;
        }

        /// <summary>
        /// Window callback; coordinates here are local to the window.
        /// </summary>
        private void DrawWindow(int id)
        {
            // A new rich-text style is made on every call so the size and colour tags in the title
            // render, showing the version and the two hotkeys.
            GUI.Label(new Rect(12, 5, 500, 22), "SHADER STUDIO  <size=11><color=#8090a0>v" + Plugin.VERSION + "   " +
                S.MenuKey.Value + " close  ·  " + S.ToggleKey.Value + " effects on/off</color></size>",
                new GUIStyle(titleStyle) { richText = true });

            // Close button in the top-right corner; hides the menu through the Studio rather than
            // here.
            if (GUI.Button(new Rect(win.width - 34, 4, 26, 22), "X")) S.SetMenuOpen(false);

            // Clicking a tab changes tab before the switch below, so the new tab draws in the same
            // pass.
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Tabs.Length; i++)
                if (GUILayout.Button(Tabs[i], i == tab ? tabOn : tabOff)) tab = i;
            GUILayout.EndHorizontal();
            GUILayout.Space(4);

            // Reset so that later GUI.changed checks only see changes made after the tab strip.
            GUI.changed = false;

            switch (tab)
            {
                case 0: DrawStack(); break;
                case 1: DrawLibrary(); break;
                case 2: DrawEditor(); break;
                case 3: DrawPresets(); break;
                case 4: DrawUnityFx(); break;
                case 5: DrawRendering(); break;
                default: DrawHelp(); break;
            }

            // resize grip: drag the bottom-right corner
            var gripR = new Rect(win.width - 18, win.height - 18, 16, 16);
            GUI.Label(gripR, "◢", dimStyle);
            var ev = Event.current;
            // A press on the grip starts a resize. Positions are taken in screen space, which
            // includes the UI scale, so the drag distance is later divided by the scale.
            if (ev.type == EventType.MouseDown && gripR.Contains(ev.mousePosition))
            {
                resizing = true;
                resizeStart = GUIUtility.GUIToScreenPoint(ev.mousePosition);
                resizeWin = win;
                // Used so the same press does not reach other controls or start a window drag.
                ev.Use();
            }
            if (resizing && ev.type == EventType.MouseDrag)
            {
                // For example, dragging 150 screen pixels right at UIScale 1.5 widens the window
                // by 100 units; Draw clamps the result next frame.
                var d = GUIUtility.GUIToScreenPoint(ev.mousePosition) - resizeStart;
                win.width = resizeWin.width + d.x / S.UIScale.Value;
                win.height = resizeWin.height + d.y / S.UIScale.Value;
                ev.Use();
            }
            // rawType ignores GUI's event filtering, so releasing the mouse ends the resize even
            // when the event is not delivered to this window as a normal mouse-up.
            if (ev.rawType == EventType.MouseUp) resizing = false;

            // Called last so controls drawn earlier take the click; the draggable strip is the top
            // 28 units, minus the 40 units on the right that hold the close button.
            GUI.DragWindow(new Rect(0, 0, win.width - 40, 28));
        }

        // -----------------------------------------------------------------
        // tiny control helpers (sliders with a type-in box)
        // -----------------------------------------------------------------

        public static string Nice(string s) => UnityFxController.Nice(s.TrimEnd('_'));

        /// <summary>
        /// Slider plus a type-in box; returns true when either one changed v. The slider shows v
        /// clamped to [min, max] and is compared against the clamped value, so a typed value
        /// outside the range is kept until the slider moves. With step &gt; 0 the slider value is
        /// snapped: step 0.05 and a raw 0.4731 gives Round(9.462) = 9, so 0.45. A value off that
        /// grid, such as 0.47, becomes 0.45 and reports a change the first time it is drawn.
        /// </summary>
        private bool SliderRow(string label, string tip, ref float v, float min, float max, string key, float step = 0f, float labelW = 170f)
        {
            bool changed = false;
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(label, tip), GUILayout.Width(labelW));
            float nv = GUILayout.HorizontalSlider(Mathf.Clamp(v, min, max), min, max, GUILayout.MinWidth(120));
            if (step > 0) nv = Mathf.Round(nv / step) * step;
            if (!Mathf.Approximately(nv, Mathf.Clamp(v, min, max)))
            {
                // Dropping the buffer makes the box show the new slider value instead of old typed
                // text.
                v = nv; changed = true; numBuf.Remove(key);
            }

            // Named so the focus check below can tell whether this box is being typed in.
            GUI.SetNextControlName(key);
            string buf;
            // Typed text is shown only while this box has focus; otherwise v is formatted with "0"
            // for whole-number steps and "0.###" otherwise, so 1.23456 shows as "1.235".
            if (!numBuf.TryGetValue(key, out buf) || GUI.GetNameOfFocusedControl() != key)
                buf = v.ToString(step >= 1 ? "0" : "0.###", System.Globalization.CultureInfo.InvariantCulture);
            string nb = GUILayout.TextField(buf, GUILayout.Width(62));
            // Every edit is buffered, but v only changes when the text parses; invariant culture
            // means "." is the decimal mark, and text such as "1," stays in the box without
            // changing v.
            if (nb != buf)
            {
                numBuf[key] = nb;
                float f;
                if (float.TryParse(nb, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                {
                    v = f; changed = true;
                }
            }
            GUILayout.EndHorizontal();
            return changed;
        }

        /// <summary>
        /// Draws an opaque swatch and one 0 to 1 slider per component, writing into the caller's
        /// array in place; returns true when any slider moved. Components above 1 show clamped and
        /// are not changed unless their slider moves, which is why DrawFxParam scales HDR colours
        /// before calling this.
        /// </summary>
        private bool ColorRow(string label, string tip, float[] v, bool alpha, string key)
        {
            bool changed = false;
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(label, tip), GUILayout.Width(170));
            var swatch = GUILayoutUtility.GetRect(48, 18, GUILayout.Width(48));
            var oldC = GUI.color;
            GUI.color = new Color(v[0], v[1], v[2], 1f);
            GUI.DrawTexture(swatch, white);
            GUI.color = oldC;
            GUILayout.Space(6);
            var comps = alpha ? new[] { "R", "G", "B", "A" } : new[] { "R", "G", "B" };
            for (int i = 0; i < comps.Length; i++)
            {
                GUILayout.Label(comps[i], dimStyle, GUILayout.Width(12));
                float nv = GUILayout.HorizontalSlider(Mathf.Clamp01(v[i]), 0f, 1f, GUILayout.MinWidth(40));
                if (!Mathf.Approximately(nv, Mathf.Clamp01(v[i]))) { v[i] = nv; changed = true; }
            }
            GUILayout.EndHorizontal();
            return changed;
        }

        /// <summary>
        /// Selection grid of up to 4 columns. The shown index is clamped, and any difference from v
        /// is written back: v = -1 shows as 0, becomes 0 and returns true on the first draw.
        /// </summary>
        private bool EnumRow(string label, string tip, ref int v, string[] names)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(label, tip), GUILayout.Width(170));
            int cols = Mathf.Clamp(names.Length, 1, 4);
            int sel = GUILayout.SelectionGrid(Mathf.Clamp(v, 0, names.Length - 1), names, cols);
            GUILayout.EndHorizontal();
            if (sel != v) { v = sel; return true; }
            return false;
        }

        // -----------------------------------------------------------------
        // Effects tab: the stack
        // -----------------------------------------------------------------

        private void DrawStack()
        {
            // Toolbar: global on/off, status text, shortcuts to the Library and Presets tabs, and
            // clear-all.
            GUILayout.BeginHorizontal(panel);
            // The config value is written only on an actual change, so drawing does not touch it
            // every frame.
            bool on = GUILayout.Toggle(S.EffectsOn.Value, " Effects ON (" + S.ToggleKey.Value + ")", GUILayout.Width(170));
            if (on != S.EffectsOn.Value) S.EffectsOn.Value = on;
            GUILayout.Label(StatusLine(), S.NativeFailed ? errStyle : dimStyle, GUILayout.MinWidth(200));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("+ Add effect", GUILayout.Width(110))) tab = 1;
            if (GUILayout.Button("Load preset", GUILayout.Width(100))) tab = 3;
            // First click arms "__stack" for 3 seconds and relabels the button "Sure?"; a second
            // click in that time clears the stack, and after it the button reads "Clear all"
            // again.
            if (GUILayout.Button(confirmDelete == "__stack" && Time.unscaledTime < confirmUntil ? "Sure?" : "Clear all", GUILayout.Width(80)))
            {
                if (confirmDelete == "__stack" && Time.unscaledTime < confirmUntil)
                { S.Stack.Clear(); S.Dirty = true; confirmDelete = null; }
                else { confirmDelete = "__stack"; confirmUntil = Time.unscaledTime + 3f; }
            }
            GUILayout.EndHorizontal();

            if (S.NativeFailed)
            {
                GUILayout.Label(S.NativeStatus, errStyle);
            }

            // With an empty stack only a help message is drawn and the scroll view is never
            // opened.
            if (S.Stack.Count == 0)
            {
                GUILayout.Space(30);
                GUILayout.Label("Your effect stack is empty.", hStyle);
                GUILayout.Label("Add effects from the Library tab, load one of the presets, or write your own shader in the Code Editor.\n" +
                    "Effects run top to bottom, each one working on the result of the one above it.", smallStyle);
                return;
            }

            scStack = GUILayout.BeginScrollView(scStack);
            // Button clicks are only recorded during the loop and applied after it, so the list is
            // not changed while it is being iterated.
            int moveFrom = -1, moveDir = 0, removeAt = -1, dupAt = -1;

            for (int i = 0; i < S.Stack.Count; i++)
            {
                var inst = S.Stack[i];
                // Null when the instance's shader is no longer in the library; the row then shows
                // the id with "(missing)" and an error when expanded.
                var asset = S.Lib.Get(inst.AssetId);

                GUILayout.BeginVertical(card);
                GUILayout.BeginHorizontal();
                bool en = GUILayout.Toggle(inst.Enabled, "", GUILayout.Width(18));
                if (en != inst.Enabled) { inst.Enabled = en; S.Dirty = true; }

                // The title doubles as the expand button; positions are shown 1-based.
                if (GUILayout.Button((inst.Expanded ? "▼  " : "▶  ") + (i + 1) + ". " + (asset != null ? asset.Def.Name : inst.AssetId + " (missing)"),
                    hStyle, GUILayout.MinWidth(200)))
                    inst.Expanded = !inst.Expanded;

                if (asset != null)
                {
                    GUILayout.Label(asset.Def.Category, chipStyle, GUILayout.Width(100));
                    GUILayout.Label(AssetStatus(asset), asset.Status == CompileStatus.Error ? errStyle
                        : asset.Status == CompileStatus.Ok ? okStyle : warnStyle, GUILayout.Width(110));
                }

                GUILayout.FlexibleSpace();
                if (GUILayout.Button(new GUIContent("▲", "Move up"), GUILayout.Width(26))) { moveFrom = i; moveDir = -1; }
                if (GUILayout.Button(new GUIContent("▼", "Move down"), GUILayout.Width(26))) { moveFrom = i; moveDir = 1; }
                if (asset != null)
                {
                    // For built-in shaders this makes an editable copy first, via
                    // OpenInEditorForInstance.
                    if (GUILayout.Button(new GUIContent("Code", asset.Def.BuiltIn ? "Makes your own editable copy of this built-in shader and opens it" : "Open in the code editor"),
                        GUILayout.Width(52)))
                        OpenInEditorForInstance(inst, asset);
                }
                if (GUILayout.Button(new GUIContent("Copy", "Duplicate this effect"), GUILayout.Width(48))) dupAt = i;
                if (GUILayout.Button(new GUIContent("✕", "Remove"), GUILayout.Width(26))) removeAt = i;
                GUILayout.EndHorizontal();

                if (inst.Expanded)
                {
                    if (asset == null)
                    {
                        GUILayout.Label("Shader file '" + inst.AssetId + ".hlsl' was not found.", errStyle);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(asset.Def.Description))
                            GUILayout.Label(asset.Def.Description, smallStyle);

                        float mv = inst.Mix;
                        // The key's "/__mix" suffix keeps the Mix text buffer apart from uniform
                        // buffers, which use the uniform name.
                        if (SliderRow("Mix", "Blend between the input (0) and this effect (1).", ref mv, 0, 1, inst.Uid + "/__mix"))
                        { inst.Mix = mv; S.Dirty = true; }

                        foreach (var u in asset.Def.Uniforms)
                        {
                            // Any changed uniform marks the Studio dirty; DrawUniform writes the
                            // value itself.
                            if (DrawUniform(inst, asset, u)) S.Dirty = true;
                        }

                        GUILayout.BeginHorizontal();
                        if (GUILayout.Button("Reset values", GUILayout.Width(110)))
                        {
                            // Besides restoring defaults and full Mix, all text buffers are
                            // cleared so no stale typed text remains in any row.
                            inst.ResetToDefaults(asset.Def); inst.Mix = 1f; S.Dirty = true;
                            numBuf.Clear();
                        }
                        if (asset.Def.UsesDepth && !S.NativeFailed) GUILayout.Label("uses depth", chipStyle);
                        // Chips only; shown when the asset has more than one pass.
                        if (asset.Def.Passes.Count > 1) GUILayout.Label(asset.Def.Passes.Count + " passes", chipStyle);
                        GUILayout.EndHorizontal();

                        if (asset.Status == CompileStatus.Error)
                        {
                            // At most the first 8 non-empty error lines, so a long compiler log
                            // does not swamp the card.
                            GUILayout.Label(Trim(asset.Errors, 8), errStyle);
                        }
                    }
                }
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();

            // Swaps with the neighbour above or below; moving the first entry up or the last entry
            // down does nothing.
            if (moveFrom >= 0)
            {
                int to = moveFrom + moveDir;
                if (to >= 0 && to < S.Stack.Count)
                {
                    var tmp = S.Stack[moveFrom]; S.Stack[moveFrom] = S.Stack[to]; S.Stack[to] = tmp;
                    S.Dirty = true;
                }
            }
            // The clone goes right after the original, so the copy is processed just after it.
            if (dupAt >= 0) { S.Stack.Insert(dupAt + 1, S.Stack[dupAt].Clone()); S.Dirty = true; }
            if (removeAt >= 0) { S.Stack.RemoveAt(removeAt); S.Dirty = true; }
        }

        /// <summary>
        /// Builds the toolbar text, for example "DX11 ready  ·  2 active  ·  CPU 0.42 ms  ·
        /// compiling 1...". The CPU time is only added when at least one effect is active.
        /// </summary>
        private string StatusLine()
        {
            if (S.NativeFailed) return "Custom shaders unavailable";
            int active = S.ActiveInstances().Count;
            var status = S.NativeOk ? "DX11 ready" : "starting...";
            status += "  ·  " + active + " active";
            if (active > 0) status += "  ·  CPU " + S.LastFrameMs.ToString("0.00") + " ms";
            // Counts only assets marked Wanted that are compiling or queued.
            int compiling = S.Lib.Assets.Values.Count(a => a.Wanted && (a.Status == CompileStatus.Compiling || a.Status == CompileStatus.Waiting));
            if (compiling > 0) status += "  ·  compiling " + compiling + "...";
            return status;
        }

        /// <summary>
        /// Short label for an asset's compile state. An Error with a non-empty Programs array reads
        /// "error (old ver.)", an Error with none reads "compile error", and any other state gives
        /// an empty label.
        /// </summary>
        private static string AssetStatus(EffectAsset a)
        {
            switch (a.Status)
            {
                case CompileStatus.Ok: return "ready";
                case CompileStatus.Error: return a.Programs.Length == 0 ? "compile error" : "error (old ver.)";
                case CompileStatus.Compiling: return "compiling...";
                case CompileStatus.Waiting: return "queued...";
                default: return "";
            }
        }

        /// <summary>
        /// Keeps the first lines non-empty lines after removing carriage returns and blank lines,
        /// adding "..." when more exist; 10 non-empty lines with lines = 8 give 8 lines plus "...".
        /// Null or empty input gives "".
        /// </summary>
        private static string Trim(string s, int lines)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var ls = s.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToArray();
            return string.Join("\n", ls.Take(lines).ToArray()) + (ls.Length > lines ? "\n..." : "");
        }

        /// <summary>
        /// Draws one control for a uniform and returns true when its value changed. The key joins
        /// the instance Uid and the uniform name, so duplicated effects keep separate text buffers.
        /// Rows write into the array returned by inst.Get.
        /// </summary>
        private bool DrawUniform(EffectInstance inst, EffectAsset a, UniformDef u)
        {
            var key = inst.Uid + "/" + u.Name;
            var label = Nice(u.Name);
            var v = inst.Get(u);

            switch (u.Type)
            {
                case UType.Float:
                    return SliderRow(label, u.Tooltip, ref v[0], u.Min, u.Max, key, u.Step);
                // An Int with enum names becomes a selection grid on the rounded value; without
                // names it is a slider whose step is at least 1, so a step of 0.5 becomes 1.
                case UType.Int:
                    if (u.EnumNames != null && u.EnumNames.Length > 0)
                    {
                        int iv = Mathf.RoundToInt(v[0]);
                        if (EnumRow(label, u.Tooltip, ref iv, u.EnumNames)) { v[0] = iv; return true; }
                        return false;
                    }
                    return SliderRow(label, u.Tooltip, ref v[0], u.Min, u.Max, key, Mathf.Max(1f, u.Step));
                // Bools are stored as floats: above 0.5 means on, and a change writes exactly 1 or
                // 0.
                case UType.Bool:
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(new GUIContent(label, u.Tooltip), GUILayout.Width(170));
                    bool bv = GUILayout.Toggle(v[0] > 0.5f, v[0] > 0.5f ? " on" : " off");
                    GUILayout.EndHorizontal();
                    if (bv != (v[0] > 0.5f)) { v[0] = bv ? 1f : 0f; return true; }
                    return false;
                // Display only, always returns false: shows the file name and, when the slot holds
                // a texture, its size.
                case UType.Texture:
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(new GUIContent(label, u.Tooltip), GUILayout.Width(170));
                    bool loaded = a.Textures[u.Slot] != null;
                    GUILayout.Label((u.File ?? "(no file)") + (loaded ? "  ✓ " + a.Textures[u.Slot].width + "x" + a.Textures[u.Slot].height : "  (not found - put it next to the .hlsl)"),
                        loaded ? okStyle : warnStyle);
                    GUILayout.EndHorizontal();
                    return false;
                default:
                    // Colour uniforms get a colour row, with alpha only for Float4; other vector
                    // types fall through to one slider per component.
                    if (u.IsColor) return ColorRow(label, u.Tooltip, v, u.Type == UType.Float4, key);
                    // vectors: one row per component
                    bool changed = false;
                    GUILayout.Label(new GUIContent(label, u.Tooltip));
                    string[] compNames = { "x", "y", "z", "w" };
                    // Each component has its own key suffix "/c" but shares the uniform's min, max
                    // and step.
                    for (int c = 0; c < u.Components; c++)
                        changed |= SliderRow("      " + compNames[c], u.Tooltip, ref v[c], u.Min, u.Max, key + "/" + c, u.Step);
                    return changed;
            }
        }

        /// <summary>
        /// A built-in shader is never opened for editing directly. A copy is made, every stack
        /// entry using the built-in (not only this one) is pointed at the copy, and the copy opens.
        /// If the copy fails, nothing changes and MakeCopy has already shown the error.
        /// </summary>
        private void OpenInEditorForInstance(EffectInstance inst, EffectAsset a)
        {
            if (a.Def.BuiltIn)
            {
                var copy = MakeCopy(a);
                if (copy == null) return;
                // point all stack slots of this built-in at the copy
                foreach (var e in S.Stack) if (e.AssetId == a.Id) e.AssetId = copy.Id;
                S.Dirty = true;
                OpenEditor(copy.Id);
                Toast("Created your own editable copy: " + Path.GetFileName(copy.Def.Path));
            }
            else
            {
                OpenEditor(a.Id);
            }
        }

        private EffectAsset MakeCopy(EffectAsset a)
        {
            try
            {
                var dest = S.Lib.UniqueUserPath(a.Id + "_custom");
                var content = a.Def.Source;
                var rx = new Regex(@"^(\s*//\s*@name\s+)(.*)$", RegexOptions.Multiline);
                if (rx.IsMatch(content))
                    content = rx.Replace(content, m => m.Groups[1].Value + m.Groups[2].Value.Trim() + " (Custom)", 1);
                else
                    content = "// @name " + a.Def.Name + " (Custom)\n" + content;
                File.WriteAllText(dest, content);
                // Registered straight away with the file's write time, so the copy can be opened
                // without waiting for a rescan.
                return S.Lib.SetSource(dest, false, content, File.GetLastWriteTimeUtc(dest));
            }
            catch (Exception e)
            {
                Toast("Could not create copy: " + e.Message);
                return null;
            }
        }

        // -----------------------------------------------------------------
        // Library tab
        // -----------------------------------------------------------------

        private void DrawLibrary()
        {
            // Toolbar: search box, name and button for a new shader, open the user shader folder,
            // and a forced rescan.
            GUILayout.BeginHorizontal(panel);
            GUILayout.Label("Search", GUILayout.Width(48));
            search = GUILayout.TextField(search, GUILayout.Width(200));
            GUILayout.FlexibleSpace();
            newShaderName = GUILayout.TextField(newShaderName, GUILayout.Width(150));
            if (GUILayout.Button(new GUIContent("New shader", "Creates a new .hlsl in your shaders folder from a template and opens it"), GUILayout.Width(100)))
                CreateNewShader();
            if (GUILayout.Button("Open folder", GUILayout.Width(95)))
                OpenPath(S.UserShaderDir);
            if (GUILayout.Button("Rescan", GUILayout.Width(70)))
            { S.Lib.Scan(true); Toast("Shader folders rescanned."); }
            GUILayout.EndHorizontal();

            var cats = new List<string>() { "All", "Yours" };
            // Categories are "All", "Yours", then each distinct asset category in alphabetical
            // order, rebuilt every pass.
            cats.AddRange(S.Lib.Assets.Values.Select(a => a.Def.Category).Distinct().OrderBy(c => c));
            // If the selected category no longer exists, IndexOf gives -1 and the selection falls
            // back to index 0, "All".
            int ci = Mathf.Max(0, cats.IndexOf(category));
            ci = GUILayout.SelectionGrid(ci, cats.ToArray(), Mathf.Min(cats.Count, 8));
            category = cats[Mathf.Clamp(ci, 0, cats.Count - 1)];

            scLib = GUILayout.BeginScrollView(scLib);
            // The query is trimmed and lower-cased once; an asset is shown if its name,
            // description or category contains it.
            var q = search.Trim().ToLowerInvariant();
            foreach (var a in S.Lib.Sorted)
            {
                // "Yours" hides built-in shaders; a real category must match exactly.
                if (category == "Yours" && a.Def.BuiltIn) continue;
                if (category != "All" && category != "Yours" && a.Def.Category != category) continue;
                if (q.Length > 0 && !a.Def.Name.ToLowerInvariant().Contains(q) &&
                    !a.Def.Description.ToLowerInvariant().Contains(q) &&
                    !a.Def.Category.ToLowerInvariant().Contains(q)) continue;

                GUILayout.BeginVertical(card);
                GUILayout.BeginHorizontal();
                GUILayout.Label(a.Def.Name, hStyle);
                GUILayout.Label(a.Def.Category + (a.Def.BuiltIn ? "" : "  ·  yours") +
                    (a.Def.UsesDepth ? "  ·  3D" : "") + (a.Def.Passes.Count > 1 ? "  ·  " + a.Def.Passes.Count + " passes" : ""), chipStyle);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Add", GUILayout.Width(60)))
                { S.AddEffect(a.Id); Toast("Added " + a.Def.Name + " to the stack."); }
                if (GUILayout.Button(a.Def.BuiltIn ? "View code" : "Edit code", GUILayout.Width(80)))
                    OpenEditor(a.Id);
                if (!a.Def.BuiltIn)
                {
                    // Same two-click confirmation as Clear all, keyed by asset id; a confirmed
                    // delete removes the file, then forces a rescan so the list updates.
                    bool conf = confirmDelete == a.Id && Time.unscaledTime < confirmUntil;
                    if (GUILayout.Button(conf ? "Sure?" : "Delete", GUILayout.Width(60)))
                    {
                        if (conf)
                        {
                            try { File.Delete(a.Def.Path); S.Lib.Scan(true); Toast("Deleted " + Path.GetFileName(a.Def.Path)); }
                            catch (Exception e) { Toast(e.Message); }
                            confirmDelete = null;
                        }
                        else { confirmDelete = a.Id; confirmUntil = Time.unscaledTime + 3f; }
                    }
                }
                GUILayout.EndHorizontal();
                if (!string.IsNullOrEmpty(a.Def.Description)) GUILayout.Label(a.Def.Description, smallStyle);
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// A blank name becomes "My Shader". The template is written to a unique user path,
        /// registered immediately, and opened in the editor. Failures only produce a toast.
        /// </summary>
        private void CreateNewShader()
        {
            try
            {
                var name = string.IsNullOrEmpty(newShaderName.Trim()) ? "My Shader" : newShaderName.Trim();
                var path = S.Lib.UniqueUserPath(name);
                var content = ShaderDef.NewShaderTemplate(name);
                File.WriteAllText(path, content);
                var a = S.Lib.SetSource(path, false, content, File.GetLastWriteTimeUtc(path));
                OpenEditor(a.Id);
                Toast("Created " + Path.GetFileName(path) + " - press 'Add to stack' to see it live.");
            }
            catch (Exception e) { Toast("Could not create shader: " + e.Message); }
        }

        private static void OpenPath(string p)
        {
            // Opens a folder or file with the system handler through a file URL with forward
            // slashes; errors are ignored.
            try { Application.OpenURL("file:///" + p.Replace('\\', '/')); } catch { }
        }

        // -----------------------------------------------------------------
        // Code editor
        // -----------------------------------------------------------------

        public void OpenEditor(string id)
        {
            // An id not in the library leaves the editor unchanged.
            var a = S.Lib.Get(id);
            if (a == null) return;
            // Loading discards any unsaved buffer, marks the line cache stale, records the id on
            // the Studio and switches to the Code Editor tab.
            edId = id;
            edText = a.Def.Source;
            edDirty = false;
            edLineCount = -1;
            S.EditorAssetId = id;
            tab = 2;
        }

        private void DrawEditor()
        {
            // Null when no shader has been opened yet or the opened one is no longer in the
            // library.
            var a = S.Lib.Get(edId);
            GUILayout.BeginHorizontal(panel);
            if (GUILayout.Button(edPicker ? "▼ Open shader" : "▶ Open shader", GUILayout.Width(120)))
                edPicker = !edPicker;
            if (a != null)
                GUILayout.Label(a.Def.Name + "   <color=#7f8a99>" + Path.GetFileName(a.Def.Path) +
                    (a.Def.BuiltIn ? "  (built-in, read-only)" : "") + (edDirty ? "  ● unsaved" : "") + "</color>",
                    new GUIStyle(hStyle) { richText = true });
            GUILayout.FlexibleSpace();
            GUILayout.Label("Font", dimStyle, GUILayout.Width(30));
            // Font size is kept between 9 and 28; InitStyles notices the new size on the next Draw
            // and rebuilds the code styles.
            if (GUILayout.Button("-", GUILayout.Width(24))) S.EditorFontSize.Value = Mathf.Max(9, S.EditorFontSize.Value - 1);
            if (GUILayout.Button("+", GUILayout.Width(24))) S.EditorFontSize.Value = Mathf.Min(28, S.EditorFontSize.Value + 1);
            GUILayout.EndHorizontal();

            if (edPicker)
            {
                // The picker lists every library shader; user shaders are starred. Choosing one
                // closes the list.
                scPick = GUILayout.BeginScrollView(scPick, GUILayout.Height(160));
                foreach (var x in S.Lib.Sorted)
                {
                    if (GUILayout.Button((x.Def.BuiltIn ? "" : "★ ") + x.Def.Category + " / " + x.Def.Name, GUILayout.ExpandWidth(true)))
                    { OpenEditor(x.Id); edPicker = false; }
                }
                GUILayout.EndScrollView();
            }

            if (a == null)
            {
                GUILayout.Space(20);
                GUILayout.Label("Pick a shader to edit, or create a new one in the Library tab.", hStyle);
                GUILayout.Label("Tip: open 'My First Shader' to see how a shader is written. Every built-in effect is a normal .hlsl file you can read and copy.", smallStyle);
                return;
            }

            // keep text in sync if it changed on disk and we're not editing it
            if (!edDirty && a.Def.Source != edText) { edText = a.Def.Source; edLineCount = -1; }

            var ev = Event.current;
            bool save = false;
            // Ctrl+S (Command+S on macOS) is caught before the text area is drawn and the event is
            // used, so the key does not also type an "s".
            if (ev.type == EventType.KeyDown && (ev.control || ev.command) && ev.keyCode == KeyCode.S) { save = true; ev.Use(); }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(a.Def.BuiltIn ? "Save as my copy (Ctrl+S)" : "Save & Compile (Ctrl+S)", GUILayout.Width(190)))
                save = true;
            // Replaces the buffer with the saved source and drops the unsaved mark.
            if (GUILayout.Button("Revert", GUILayout.Width(70))) { edText = a.Def.Source; edDirty = false; edLineCount = -1; }
            if (GUILayout.Button("Duplicate", GUILayout.Width(80)))
            {
                // Copies the saved source of the asset, not the unsaved buffer.
                var copy = MakeCopy(a);
                if (copy != null) OpenEditor(copy.Id);
            }
            if (GUILayout.Button("Add to stack", GUILayout.Width(100))) { S.AddEffect(a.Id); Toast("Added " + a.Def.Name + " to the stack."); }
            if (GUILayout.Button(new GUIContent("External editor", "Opens the file in your default program for .hlsl (e.g. VS Code). Saving there hot-reloads it here."), GUILayout.Width(115)))
                OpenPath(a.Def.Path);
            if (GUILayout.Button(new GUIContent("API reference", "Every function and value you can use"), GUILayout.Width(105)))
                OpenPath(Path.Combine(S.UserShaderDir, "API_REFERENCE.hlsl"));
            GUILayout.FlexibleSpace();
            GUILayout.Label(AssetStatus(a), a.Status == CompileStatus.Error ? errStyle : a.Status == CompileStatus.Ok ? okStyle : warnStyle);
            GUILayout.EndHorizontal();

            // Saving runs after the toolbar, so a click and Ctrl+S in the same pass still save
            // only once.
            if (save) SaveEditor(a);

            // rebuild line numbers + widest line when text changes
            if (edLineCount < 0)
            {
                // Line count is the number of newlines plus one. The widest line is chosen by
                // character count and measured with four extra spaces plus 20 units. For
                // "ab\ncdef" this gives 2 lines, "cdef" as the widest, and numbers "1\n2\n".
                int lc = 1;
                foreach (char c in edText) if (c == '\n') lc++;
                edLineCount = lc;
                string longest = "";
                foreach (var line in edText.Split('\n')) if (line.Length > longest.Length) longest = line;
                edMaxWidth = codeStyle.CalcSize(new GUIContent(longest + "    ")).x + 20f;
                var sb = new StringBuilder();
                for (int k = 1; k <= lc; k++) { sb.Append(k); sb.Append('\n'); }
                edLineNumbers = sb.ToString();
            }

            // Falls back to 1.2 times the font size when the style reports no line height.
            float lh = codeStyle.lineHeight > 0 ? codeStyle.lineHeight : monoSize * 1.2f;
            // The text area is made tall enough for every line plus 40 units, for example 50 lines
            // at 16 units give 840.
            float edHeight = edLineCount * lh + 40f;

            bool hasErrors = a.Status == CompileStatus.Error && !string.IsNullOrEmpty(a.Errors);
            scEdit = GUILayout.BeginScrollView(scEdit, GUILayout.ExpandHeight(true));
            GUILayout.BeginHorizontal();
            // Fixed 44-unit gutter, as tall as the text area, so it scrolls together with the
            // code.
            GUILayout.Label(edLineNumbers, lineNoStyle, GUILayout.Width(44), GUILayout.Height(edHeight));

            // A Tab key press inside the code area inserts four spaces at the cursor through the
            // text area's TextEditor state. The tab character event is used as well, so focus does
            // not move and no literal tab is typed.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Tab || ev.character == '\t')
                && GUI.GetNameOfFocusedControl() == "ss_code")
            {
                var te = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                if (te != null && ev.keyCode == KeyCode.Tab) { te.ReplaceSelection("    "); edText = te.text; edDirty = true; edLineCount = -1; }
                ev.Use();
            }

            GUI.SetNextControlName("ss_code");
            // The minimum width and height make the surrounding scroll view scroll instead of
            // squeezing the text.
            string nt = GUILayout.TextArea(edText, codeStyle, GUILayout.ExpandWidth(true), GUILayout.MinWidth(edMaxWidth), GUILayout.MinHeight(edHeight));
            // Any typing marks the buffer unsaved and the line cache stale.
            if (nt != edText) { edText = nt; edDirty = true; edLineCount = -1; }

            GUILayout.EndHorizontal();
            GUILayout.EndScrollView();

            // Errors and warnings share a 110-unit scrolling panel; with neither, a one-line hint
            // is shown.
            if (hasErrors || !string.IsNullOrEmpty(a.Warnings))
            {
                scErr = GUILayout.BeginScrollView(scErr, panel, GUILayout.Height(110));
                if (hasErrors) GUILayout.Label(PrettyErrors(a.Errors), errStyle);
                if (!string.IsNullOrEmpty(a.Warnings)) GUILayout.Label(PrettyErrors(a.Warnings), warnStyle);
                GUILayout.EndScrollView();
            }
            else
            {
                GUILayout.Label("Save to compile. The effect updates live in every stack slot that uses it. Uniform lines become sliders automatically.", dimStyle);
            }
        }

        /// <summary>
        /// Matches compiler lines of the form "file(line,col[-col]): error|warning code: message".
        /// Group 1 is the line, 3 the kind, 5 the message.
        /// </summary>
        private static readonly Regex RxErr = new Regex(@"^.*?\((\d+),(\d+)(?:-\d+)?\):\s*(error|warning)\s*(\w+)?:\s*(.*)$", RegexOptions.Multiline);

        private static string PrettyErrors(string s)
        {
            var sb = new StringBuilder();
            foreach (var line in s.Replace("\r", "").Split('\n'))
            {
                if (line.Trim().Length == 0) continue;
                var m = RxErr.Match(line);
                if (m.Success)
                    sb.Append("Line " + m.Groups[1].Value + ": " + m.Groups[3].Value + " - " + m.Groups[5].Value + "\n");
                else sb.Append(line + "\n");
            }
            return sb.ToString().TrimEnd();
        }

        private void SaveEditor(EffectAsset a)
        {
            try
            {
                if (a.Def.BuiltIn)
                {
                    var dest = S.Lib.UniqueUserPath(a.Id + "_custom");
                    var content = edText;
                    var rx = new Regex(@"^(\s*//\s*@name\s+)(.*)$", RegexOptions.Multiline);
                    if (rx.IsMatch(content))
                        content = rx.Replace(content, m => m.Groups[1].Value + m.Groups[2].Value.Trim() + " (Custom)", 1);
                    File.WriteAllText(dest, content);
                    var na = S.Lib.SetSource(dest, false, content, File.GetLastWriteTimeUtc(dest));
                    OpenEditor(na.Id);
                    Toast("Built-in shaders are read-only - saved your version as " + Path.GetFileName(dest));
                }
                else
                {
                    File.WriteAllText(a.Def.Path, edText);
                    // reload immediately so the result is visible without waiting for the watcher
                    S.Lib.SetSource(a.Def.Path, false, edText, File.GetLastWriteTimeUtc(a.Def.Path));
                    // Cleared only after the write and reload both succeed.
                    edDirty = false;
                    Toast("Saved " + Path.GetFileName(a.Def.Path) + " - compiling...");
                }
            }
            catch (Exception e) { Toast("Save failed: " + e.Message); }
        }

        // -----------------------------------------------------------------
        // Presets tab
        // -----------------------------------------------------------------

        private void DrawPresets()
        {
            // Left column lists built-in presets then the user's; right column is the save form.
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.MinWidth(500));
            scPresets = GUILayout.BeginScrollView(scPresets);
            GUILayout.Label("Built-in presets", h2Style);
            foreach (var p in S.Presets.Where(x => x.BuiltIn))
                PresetRow(p);
            GUILayout.Space(8);
            GUILayout.Label("Your presets", h2Style);
            var mine = S.Presets.Where(x => !x.BuiltIn).ToList();
            if (mine.Count == 0) GUILayout.Label("None yet - build a stack and save it on the right.", dimStyle);
            foreach (var p in mine)
                PresetRow(p);
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.BeginVertical(panel, GUILayout.Width(300));
            GUILayout.Label("Save current setup", h2Style);
            GUILayout.Label("Name", dimStyle);
            presetName = GUILayout.TextField(presetName);
            GUILayout.Label("Description", dimStyle);
            presetDesc = GUILayout.TextArea(presetDesc, GUILayout.Height(54));
            presetIncRendering = GUILayout.Toggle(presetIncRendering, " Include Rendering tab settings");
            presetIncUnity = GUILayout.Toggle(presetIncUnity, " Include Unity FX settings");
            if (GUILayout.Button("Save preset", GUILayout.Height(30)))
            {
                try
                {
                    // Returns the saved file's path, which the toast shows by file name.
                    var p = S.SavePreset(presetName, presetDesc, presetIncRendering, presetIncUnity);
                    Toast("Saved preset " + Path.GetFileName(p));
                }
                catch (Exception e) { Toast("Could not save: " + e.Message); }
            }
            GUILayout.Space(10);
            if (GUILayout.Button("Open presets folder")) OpenPath(S.UserPresetDir);
            // Reloads the list from disk, for example after files were added outside the game.
            if (GUILayout.Button("Refresh list")) S.LoadPresetList();
            GUILayout.Space(10);
            GUILayout.Label("Presets are plain .json files - share them with friends along with any custom .hlsl shaders they use.", smallStyle);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// One preset card. The chip counts effects and notes whether rendering or Unity FX
        /// settings are included.
        /// </summary>
        private void PresetRow(PresetData p)
        {
            GUILayout.BeginVertical(card);
            GUILayout.BeginHorizontal();
            GUILayout.Label(p.name, hStyle);
            GUILayout.Label(p.effects.Count + " effects" + (p.rendering != null ? " · rendering" : "") +
                ((p.unityFx != null && p.unityFx.Count > 0) ? " · unity fx" : ""), chipStyle);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(new GUIContent("Load", "Replaces your current stack"), GUILayout.Width(60)))
            { Toast("Loaded preset " + p.name); S.ApplyPreset(p, false); }
            if (GUILayout.Button(new GUIContent("Append", "Adds its effects to the end of your current stack"), GUILayout.Width(70)))
            { Toast("Appended " + p.name); S.ApplyPreset(p, true); }
            if (!p.BuiltIn)
            {
                // Two-click delete keyed by the preset's path. A confirmed delete ignores file
                // errors and always reloads the list.
                bool conf = confirmDelete == p.Path && Time.unscaledTime < confirmUntil;
                if (GUILayout.Button(conf ? "Sure?" : "Delete", GUILayout.Width(60)))
                {
                    if (conf) { try { File.Delete(p.Path); } catch { } S.LoadPresetList(); confirmDelete = null; }
                    else { confirmDelete = p.Path; confirmUntil = Time.unscaledTime + 3f; }
                }
            }
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(p.description)) GUILayout.Label(p.description, smallStyle);
            GUILayout.EndVertical();
        }

        // -----------------------------------------------------------------
        // Unity FX tab
        // -----------------------------------------------------------------

        private void DrawUnityFx()
        {
            // The top panel holds the master override switch, its strength and a status line; the
            // per-effect list follows only when the override is on.
            var fx = S.UnityFx;

            GUILayout.BeginVertical(panel);
            bool on = GUILayout.Toggle(fx.Enabled, " Override the game's Unity post-processing (Post Processing Stack v2)");
            if (on != fx.Enabled) { fx.Enabled = on; S.Dirty = true; }
            float w = fx.Weight;
            if (SliderRow("Override strength", "How strongly your overrides replace the game's look.", ref w, 0, 1, "fx/weight"))
            { fx.Weight = w; S.Dirty = true; }
            GUILayout.Label(fx.Enabled ? fx.Status : "Unity's own effects (bloom, ambient occlusion, color grading, motion blur, depth of field...) work on every graphics API, including DX12.", smallStyle);
            GUILayout.Label("Tick 'Override' on an effect, then tick each setting you want to control. Unticked settings keep the game's values.", dimStyle);
            GUILayout.EndVertical();

            // With no profile there are no settings objects to edit, so only the top panel is
            // drawn.
            if (!fx.Enabled || fx.Profile == null) return;

            scFx = GUILayout.BeginScrollView(scFx);
            foreach (var t in fx.EffectTypes)
            {
                // Null when this effect type has no override in the profile.
                var s = fx.GetSettings(t);
                GUILayout.BeginVertical(card);
                GUILayout.BeginHorizontal();

                bool has = s != null;
                bool nh = GUILayout.Toggle(has, " Override", GUILayout.Width(90));
                // Ticking adds an override and expands it so its settings show at once; unticking
                // removes it. Expansion is remembered by type name across passes.
                if (nh && !has) { s = fx.AddOverride(t); fxExpanded.Add(t.Name); }
                else if (!nh && has) { fx.RemoveOverride(t); s = null; }

                bool exp = fxExpanded.Contains(t.Name);
                if (GUILayout.Button((exp ? "▼  " : "▶  ") + UnityFxController.Nice(t.Name), hStyle))
                { if (exp) fxExpanded.Remove(t.Name); else fxExpanded.Add(t.Name); }

                GUILayout.FlexibleSpace();
                if (s != null)
                {
                    // The effect's own enabled parameter, separate from the per-setting override
                    // ticks below.
                    bool en = GUILayout.Toggle(s.enabled.value, s.enabled.value ? " Effect ON" : " Effect OFF", GUILayout.Width(100));
                    if (en != s.enabled.value) { s.enabled.value = en; S.Dirty = true; }
                }
                GUILayout.EndHorizontal();

                if (s != null && fxExpanded.Contains(t.Name))
                {
                    // Only expanded effects with an override draw their parameters.
                    foreach (var p in fx.Params(t))
                        if (DrawFxParam(t, s, p)) S.Dirty = true;
                }
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Edits one post-processing parameter through reflection. The settings field is read as a
        /// ParameterOverride, and its public "value" field is read and written by reflection.
        /// Returns false and draws nothing when the field is not a ParameterOverride.
        /// </summary>
        private bool DrawFxParam(Type t, PostProcessEffectSettings s, UnityFxController.ParamInfo p)
        {
            var po = p.Field.GetValue(s) as ParameterOverride;
            if (po == null) return false;
            var valField = po.GetType().GetField("value");
            object cur = valField.GetValue(po);
            var key = "fx/" + t.Name + "/" + p.Field.Name;
            bool changed = false;

            GUILayout.BeginHorizontal();
            // The row's checkbox is the parameter's override state; GUI.enabled then greys out the
            // value controls while it is off, and is reset to true at the end.
            bool ov = GUILayout.Toggle(po.overrideState, "", GUILayout.Width(18));
            if (ov != po.overrideState) { po.overrideState = ov; changed = true; }
            GUI.enabled = po.overrideState;
            GUILayout.BeginVertical();
            Type vt = p.ValueType;
            if (vt == typeof(float))
            {
                float v = (float)cur;
                float mn = p.HasRange ? p.Min : 0f;
                // Without a declared range the float slider runs from 0 to max(1, 4|v|); v = 2.5
                // gives 0 to 10. The maximum follows the current value, so it changes as the value
                // changes.
                float mx = p.HasRange ? p.Max : Mathf.Max(1f, Mathf.Abs(v) * 4f);
                if (SliderRow(p.Label, p.Tooltip, ref v, mn, mx, key, 0f, 152f)) { valField.SetValue(po, v); changed = true; }
            }
            else if (vt == typeof(int))
            {
                float v = (int)cur;
                float mn = p.HasRange ? p.Min : 0f;
                // Ints get a 0 to max(16, 4|v|) slider with step 1 and are stored rounded.
                float mx = p.HasRange ? p.Max : Mathf.Max(16f, Mathf.Abs(v) * 4f);
                if (SliderRow(p.Label, p.Tooltip, ref v, mn, mx, key, 1f, 152f)) { valField.SetValue(po, Mathf.RoundToInt(v)); changed = true; }
            }
            else if (vt == typeof(bool))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(new GUIContent(p.Label, p.Tooltip), GUILayout.Width(152));
                bool v = GUILayout.Toggle((bool)cur, (bool)cur ? " on" : " off");
                GUILayout.EndHorizontal();
                if (v != (bool)cur) { valField.SetValue(po, v); changed = true; }
            }
            else if (vt == typeof(Color))
            {
                var c = (Color)cur;
                var comps = new[] { c.r, c.g, c.b, c.a };
                // HDR colours are divided by their largest RGB component (at least 1) for display
                // and multiplied back on write. (2, 1, 0.5) shows as (1, 0.5, 0.25); moving red to
                // 0.8 stores (1.6, 1, 0.5). Alpha is not shown and is written back as it was.
                float of = Mathf.Max(1f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
                comps[0] /= of; comps[1] /= of; comps[2] /= of;
                if (ColorRow(p.Label, p.Tooltip, comps, false, key))
                { valField.SetValue(po, new Color(comps[0] * of, comps[1] * of, comps[2] * of, comps[3])); changed = true; }
            }
            else if (vt == typeof(Vector2) || vt == typeof(Vector3) || vt == typeof(Vector4))
            {
                // Vectors are widened to Vector4 for editing. Each component gets a slider over
                // the declared range, or else plus or minus max(1, 4|value|).
                var v4 = vt == typeof(Vector2) ? (Vector4)(Vector2)cur : vt == typeof(Vector3) ? (Vector4)(Vector3)cur : (Vector4)cur;
                int n = vt == typeof(Vector2) ? 2 : vt == typeof(Vector3) ? 3 : 4;
                GUILayout.Label(new GUIContent(p.Label, p.Tooltip));
                string[] nm = { "x", "y", "z", "w" };
                bool vecChanged = false;
                for (int i = 0; i < n; i++)
                {
                    float v = v4[i];
                    float a = Mathf.Max(1f, Mathf.Abs(v) * 4f);
                    if (SliderRow("      " + nm[i], null, ref v, p.HasRange ? p.Min : -a, p.HasRange ? p.Max : a, key + "/" + i, 0f, 152f))
                    { v4[i] = v; vecChanged = true; }
                }
                if (vecChanged)
                {
                    // Converted back to the field's own vector type, because FieldInfo.SetValue
                    // throws when given a value of another type.
                    object nv = vt == typeof(Vector2) ? (object)(Vector2)v4 : vt == typeof(Vector3) ? (object)(Vector3)v4 : v4;
                    valField.SetValue(po, nv);
                    changed = true;
                }
            }
            else if (vt.IsEnum)
            {
                var names = Enum.GetNames(vt);
                var vals = Enum.GetValues(vt);
                // Index of the current value among the enum's values; -1 if it is not one of them,
                // in which case EnumRow shows the first entry and writes it back as a change.
                int v = Array.IndexOf(vals, cur);
                if (EnumRow(p.Label, p.Tooltip, ref v, names.Select(x => UnityFxController.Nice(x)).ToArray()))
                { valField.SetValue(po, vals.GetValue(v)); changed = true; }
            }
            else
            {
                // Types without an editor are only named.
                GUILayout.Label(p.Label + "   (" + vt.Name + " - not editable here)", dimStyle);
            }
            GUILayout.EndVertical();
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            return changed;
        }

        // -----------------------------------------------------------------
        // Rendering tab
        // -----------------------------------------------------------------

        /// <summary>A checkbox-titled settings group: the checkbox switches that whole group on/off.</summary>
        private bool Group(string title, ref bool flag, string tip)
        {
            // Opens a vertical card and leaves GUI.enabled set to the flag, so every control until
            // EndGroup is greyed out while the group is off. Each call must be paired with
            // EndGroup. A change of the flag marks the Studio dirty.
            GUILayout.BeginVertical(card);
            bool on = GUILayout.Toggle(flag, new GUIContent("  " + title, tip), h2Style);
            if (on != flag) { flag = on; S.Dirty = true; }
            GUI.enabled = flag;
            return flag;
        }

        /// <summary>
        /// Closes the card opened by Group and re-enables GUI.
        /// </summary>
        private void EndGroup()
        {
            GUI.enabled = true;
            GUILayout.EndVertical();
        }

        private void DrawRendering()
        {
            // Controls write straight into the settings fields by ref; GUI.changed is reset at the
            // start and checked once at the end, marking the Studio dirty after any edit.
            var r = S.Rendering.Settings;
            GUILayout.Label("Engine settings (not shaders). Each box has its own on/off switch; switching it off restores the game's value.", dimStyle);
            scRender = GUILayout.BeginScrollView(scRender);
            GUI.changed = false;

            Group("Shadow quality", ref r.shadowsOverride, "Global shadow settings for every light.");
            EnumRow("Shadows", null, ref r.shadowQuality, new[] { "Off", "Hard only", "Hard + soft" });
            EnumRow("Resolution", null, ref r.shadowResolution, new[] { "Low", "Medium", "High", "Very high" });
            SliderRow("Shadow distance", "How far away shadows are drawn (meters).", ref r.shadowDistance, 0, 500, "r/sd", 1f);
            // Stored cascade counts map to choices: 4 or more is "Four", 2 or 3 is "Two", anything
            // else is "None"; choices map back to 4, 2 and 0. A stored 3 shows as "Two" and
            // becomes 2 only if the user picks a choice.
            int casc = r.shadowCascades >= 4 ? 2 : r.shadowCascades >= 2 ? 1 : 0;
            if (EnumRow("Cascades (sun)", null, ref casc, new[] { "None", "Two", "Four" }))
                r.shadowCascades = casc == 2 ? 4 : casc == 1 ? 2 : 0;
            EndGroup();

            // This card has no group switch; "Game default" in the first row leaves light shadows
            // alone.
            GUILayout.BeginVertical(card);
            GUILayout.Label("Light shadows", h2Style);
            EnumRow("Per-light shadows", "Force every light in the level to cast shadows. Lots of shadowed point lights are expensive!", ref r.lightShadowMode, new[] { "Game default", "All soft", "All hard", "None" });
            GUILayout.BeginHorizontal();
            // Separate tick for shadow strength; it greys out the slider while off.
            r.lightShadowStrengthOverride = GUILayout.Toggle(r.lightShadowStrengthOverride, "", GUILayout.Width(18));
            GUI.enabled = r.lightShadowStrengthOverride;
            GUILayout.BeginVertical();
            SliderRow("Shadow darkness", null, ref r.lightShadowStrength, 0, 1, "r/ss");
            GUILayout.EndVertical();
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            Group("Lights", ref r.lightsOverride, "Scales every light in the level. Note: can stop flickering-light animations while on.");
            SliderRow("Brightness", null, ref r.lightIntensity, 0f, 4f, "r/li");
            SliderRow("Range", null, ref r.lightRange, 0.1f, 4f, "r/lr");
            ColorRow("Tint", null, r.lightTint, false, "r/lt");
            EndGroup();

            Group("Ambient light", ref r.ambientOverride, "The light that fills shadows.");
            SliderRow("Ambient multiplier", null, ref r.ambientMultiplier, 0f, 5f, "r/am");
            ColorRow("Ambient tint", null, r.ambientTint, false, "r/at");
            EndGroup();

            Group("Unity fog", ref r.fogOverride, "The engine's built-in fog (the Fog shader effect is a fancier alternative).");
            r.fogEnabled = GUILayout.Toggle(r.fogEnabled, " Fog on");
            ColorRow("Fog color", null, r.fogColor, false, "r/fc");
            SliderRow("Density", null, ref r.fogDensity, 0, 0.3f, "r/fd");
            EndGroup();

            Group("Reflections", ref r.reflectionOverride, "Strength of reflection probes / skybox reflections on shiny materials.");
            SliderRow("Reflection intensity", null, ref r.reflectionIntensity, 0f, 3f, "r/ri");
            EndGroup();

            Group("Field of view", ref r.fovOverride, "Overrides the camera FOV every frame.");
            SliderRow("FOV", null, ref r.fov, 30, 150, "r/fov", 1f);
            EndGroup();

            Group("Anti-aliasing (MSAA)", ref r.msaaOverride, "Hardware multisampling for smoother geometry edges.");
            // MSAA counts map to 8 or more → "8x", 4 to 7 → "4x", 2 to 3 → "2x", else "Off"; a
            // choice maps back to 1 << index, so index 2 gives 4 and index 0 gives 0.
            int msaaIdx = r.msaa >= 8 ? 3 : r.msaa >= 4 ? 2 : r.msaa >= 2 ? 1 : 0;
            if (EnumRow("Samples", null, ref msaaIdx, new[] { "Off", "2x", "4x", "8x" }))
                r.msaa = msaaIdx == 0 ? 0 : (1 << msaaIdx);
            EndGroup();

            Group("HDR", ref r.hdrOverride, "High dynamic range camera - lets Bloom and Tonemapping work with real highlights.");
            r.hdr = GUILayout.Toggle(r.hdr, " HDR camera");
            EndGroup();

            Group("Detail", ref r.qualityOverride, "Per-pixel lights, texture filtering and level-of-detail distance.");
            // Edited as a float with step 1, then stored rounded.
            float pl = r.pixelLightCount;
            if (SliderRow("Per-pixel lights", "More = better lighting with many lights, slower.", ref pl, 0, 32, "r/pl", 1f))
                r.pixelLightCount = Mathf.RoundToInt(pl);
            EnumRow("Anisotropic filtering", null, ref r.anisotropic, new[] { "Off", "Per texture", "Forced on" });
            SliderRow("LOD bias", "Higher = detailed models stay detailed further away.", ref r.lodBias, 0.3f, 6f, "r/lod");
            EndGroup();

            // One check for the whole tab, covering every slider, grid and toggle above.
            if (GUI.changed) S.Dirty = true;
            GUILayout.EndScrollView();
        }

        // -----------------------------------------------------------------
        // Settings & Help tab
        // -----------------------------------------------------------------

        private void DrawHelp()
        {
            scHelp = GUILayout.BeginScrollView(scHelp);
            // Verbatim string; doubled quotes stand for the quote marks shown in the uniform
            // examples.
            const string HelpText =
@"Every effect is a plain HLSL file (DirectX shader code) - the same idea as Godot's shader language.
Write a function that returns the new color of a pixel:

    float4 effect(float2 uv) { return scene(uv) * float4(1, 0.5, 0.5, 1); }

uv goes from (0,0) bottom-left to (1,1) top-right.  scene(uv) reads the game image.

Sliders come from uniforms:
    uniform float strength : range(0, 2) = 1.0;     // tooltip
    uniform float3 tint : color = float3(1, 0.5, 0.2);
    uniform int mode : enum(""Soft"", ""Hard"") = 0;
    uniform bool invert = false;
    uniform texture2D lut : file(""lut.png"");  then  tex(lut, uv)

Useful built-ins: TIME, RES, TEXEL, PIXEL, scene(), history() (last frame), eyeDepth(uv), worldPos(uv), worldNormal(uv),
viewNormal(uv), isSky(uv), luma(), rgb2hsv(), hsv2rgb(), valueNoise(), fbm(), voronoi(), hash12(), bayer8(), discBlur(), rot2().

Multi-pass:  #pass Name 0.5  declares a pass at half resolution (function float4 Name(float2 uv)). The last #pass is the output.
Read earlier passes with samplePass(index, uv).

Your shaders live in BepInEx/config/ShaderStudio/shaders and hot-reload when you save them in any editor.
Built-in shaders can be viewed; saving one creates your own copy.
Avoid naming uniforms like built-in functions (scene, contrast, saturation, luma...) or HLSL keywords (line, point, sample, linear).";

            GUILayout.BeginVertical(panel);
            GUILayout.Label("Settings", h2Style);
            float us = S.UIScale.Value;
            // No step, and written only when changed; Draw still clamps the scale to 0.6 to 2.5.
            if (SliderRow("Menu size", null, ref us, 0.6f, 2.5f, "h/ui", 0))
                S.UIScale.Value = us;
            float fs = S.EditorFontSize.Value;
            // Edited as a float with step 1 and stored rounded; InitStyles rebuilds the code font
            // on the next Draw.
            if (SliderRow("Code font size", null, ref fs, 9, 28, "h/fs", 1)) S.EditorFontSize.Value = Mathf.RoundToInt(fs);
            // These toggles are written back every pass, changed or not.
            S.LockInputWhileOpen.Value = GUILayout.Toggle(S.LockInputWhileOpen.Value, " Freeze the player while this menu is open");
            S.FlipY.Value = GUILayout.Toggle(S.FlipY.Value, " Flip shaders vertically (only if directional effects look upside-down)");
            GUILayout.Label("Hotkeys: " + S.MenuKey.Value + " menu, " + S.ToggleKey.Value + " effects on/off  (change them in BepInEx/config/" + Plugin.GUID + ".cfg)", dimStyle);
            GUILayout.Space(6);
            GUILayout.Label("Camera", h2Style);
            GUILayout.BeginHorizontal();
            // Radio-style camera choice: the auto toggle is on while no name is set, and each
            // camera's toggle is on when its name matches. Clicking an unselected entry returns
            // true and selects it; clicking the one already on returns false and changes nothing.
            if (GUILayout.Toggle(string.IsNullOrEmpty(S.TargetCameraName.Value), " Main camera (auto)")) S.TargetCameraName.Value = "";
            foreach (var c in Camera.allCameras)
                if (GUILayout.Toggle(S.TargetCameraName.Value == c.name, " " + c.name))
                    S.TargetCameraName.Value = c.name;
            GUILayout.EndHorizontal();
            // Shows the camera actually in use, the graphics API and the renderer's status.
            GUILayout.Label("Current: " + (S.TargetCamera != null ? S.TargetCamera.name : "none") + "   ·   API: " + SystemInfo.graphicsDeviceType + "   ·   " + S.NativeStatus, smallStyle);
            GUILayout.EndVertical();

            GUILayout.BeginVertical(panel);
            GUILayout.Label("Writing your own shaders", h2Style);
            GUILayout.Label(HelpText, smallStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Open my shaders folder", GUILayout.Width(180))) OpenPath(S.UserShaderDir);
            if (GUILayout.Button("Open API reference", GUILayout.Width(160))) OpenPath(Path.Combine(S.UserShaderDir, "API_REFERENCE.hlsl"));
            if (GUILayout.Button("New shader", GUILayout.Width(110))) tab = 1;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            if (S.NativeLog.Count > 0)
            {
                GUILayout.BeginVertical(panel);
                GUILayout.Label("Renderer log", h2Style);
                // Shows at most the last 12 log entries; with 20 entries the first 8 are skipped.
                GUILayout.Label(string.Join("\n", S.NativeLog.Skip(Math.Max(0, S.NativeLog.Count - 12)).ToArray()), dimStyle);
                GUILayout.EndVertical();
            }

            GUILayout.EndScrollView();
        }
    }
}
