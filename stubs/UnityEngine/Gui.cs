// Stand-in for the host (Unity): IMGUI - GUI and GUILayout record what OnGUI draws (ValheimStandIn.GuiRecorder); styles, skins, textures, sprites, fonts, the screen.
using System;
using System.Globalization;
using ValheimStandIn;

namespace UnityEngine
{
    /// <summary>
    /// Imitates IMGUI's types so that OnGUI code runs without a screen. GUI and GUILayout calls
    /// that show text pass it to GuiRecorder instead of drawing, most layout calls do nothing, and
    /// styles, skins and textures only hold their values.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum CursorLockMode { None, Locked }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, whereas Unity reports the real window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public class Font : Object
    {
        internal int m_size;

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "", m_size = size };
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;
        private readonly Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white is null)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(s_white.m_pixels, Color.white);
                }
                return s_white;
            }
        }

        // Coordinates outside the texture clamp or repeat by wrapMode, as Unity does.
        private int Index(int x, int y)
        {
            int Wrap(int v, int size) => wrapMode == TextureWrapMode.Repeat ? (v % size + size) % size : Math.Clamp(v, 0, size - 1);
            return Wrap(y, height) * width + Wrap(x, width);
        }

        public void SetPixel(int x, int y, Color color) => m_pixels[Index(x, y)] = color;

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_pixels, m_pixels.Length);
        }

        /// <summary>
        /// Does nothing here; in Unity, Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>
        /// The pivot is ignored here, whereas Unity's sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    // As in Unity, a style owns its states and offsets: assigning one copies its values.
    public class GUIStyle
    {
        private readonly GUIStyleState[] m_states = { new GUIStyleState(), new GUIStyleState(), new GUIStyleState(), new GUIStyleState(), new GUIStyleState(), new GUIStyleState(), new GUIStyleState(), new GUIStyleState() };
        private readonly RectOffset m_padding = new RectOffset();
        private readonly RectOffset m_margin = new RectOffset();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            for (int i = 0; i < m_states.Length; i++) SetState(i, other.m_states[i]);
            padding = other.padding;
            margin = other.margin;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }

        private void SetState(int index, GUIStyleState value)
        {
            m_states[index].background = value.background;
            m_states[index].textColor = value.textColor;
        }

        private static void CopyOffset(RectOffset to, RectOffset from)
        {
            to.left = from.left;
            to.right = from.right;
            to.top = from.top;
            to.bottom = from.bottom;
        }

        public GUIStyleState normal { get => m_states[0]; set => SetState(0, value); }
        public GUIStyleState hover { get => m_states[1]; set => SetState(1, value); }
        public GUIStyleState active { get => m_states[2]; set => SetState(2, value); }
        public GUIStyleState focused { get => m_states[3]; set => SetState(3, value); }
        public GUIStyleState onNormal { get => m_states[4]; set => SetState(4, value); }
        public GUIStyleState onHover { get => m_states[5]; set => SetState(5, value); }
        public GUIStyleState onActive { get => m_states[6]; set => SetState(6, value); }
        public GUIStyleState onFocused { get => m_states[7]; set => SetState(7, value); }
        public RectOffset padding { get => m_padding; set => CopyOffset(m_padding, value); }
        public RectOffset margin { get => m_margin; set => CopyOffset(m_margin, value); }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }

        // Height of the text at this font size: lines (word-wrapped to the width when wordWrap is on) times the line height, plus padding.
        public float CalcHeight(GUIContent content, float width)
        {
            int size = fontSize > 0 ? fontSize : font != null && font.m_size > 0 ? font.m_size : 13;
            float charWidth = size * 0.5f;
            float available = Math.Max(width - padding.horizontal, charWidth);
            int lines = 0;
            foreach (string paragraph in (content?.text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                lines++;
                if (!wordWrap) continue;
                float x = 0f;
                foreach (string word in paragraph.Split(' '))
                {
                    float w = word.Length * charWidth;
                    if (x > 0f && x + charWidth + w > available) { lines++; x = w; }
                    else x += (x > 0f ? charWidth : 0f) + w;
                    while (x > available) { lines++; x -= available; }
                }
            }
            return lines * size * 1.2f + padding.vertical;
        }
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }

        public string text { get; set; }
    }

    public class GUISkin : ScriptableObject
    {
        private GUISkin m_owner;
        private GUIStyle[] m_styles;

        public GUISkin()
        {
            m_owner = this;
            m_styles = new GUIStyle[7];
            for (int i = 0; i < m_styles.Length; i++) m_styles[i] = new GUIStyle();
        }

        // Instantiate copies a skin memberwise; the copy takes its own styles on first use, as Unity's copy owns them.
        private GUIStyle[] Styles
        {
            get
            {
                if (!ReferenceEquals(m_owner, this))
                {
                    m_owner = this;
                    m_styles = Array.ConvertAll(m_styles, s => new GUIStyle(s));
                }
                return m_styles;
            }
        }

        public GUIStyle box { get => Styles[0]; set => Styles[0] = value; }
        public GUIStyle button { get => Styles[1]; set => Styles[1] = value; }
        public GUIStyle label { get => Styles[2]; set => Styles[2] = value; }
        public GUIStyle textField { get => Styles[3]; set => Styles[3] = value; }
        public GUIStyle textArea { get => Styles[4]; set => Styles[4] = value; }
        public GUIStyle toggle { get => Styles[5]; set => Styles[5] = value; }
        public GUIStyle window { get => Styles[6]; set => Styles[6] = value; }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string m_kind;
        internal readonly float m_value;

        internal GUILayoutOption(string kind, float value) { m_kind = kind; m_value = value; }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Returns a rectangle at the origin with the asked size and ignores the options, whereas
        /// Unity places it by the layout.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }

    public static class GUI
    {
        private static GUISkin s_builtinSkin;
        private static GUISkin s_skin;

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static GUISkin skin { get => s_skin ?? BuiltinSkin; set => s_skin = value; }

        private static GUISkin BuiltinSkin
        {
            get
            {
                if (s_builtinSkin is not null) return s_builtinSkin;
                GUISkin s = ScriptableObject.CreateInstance<GUISkin>();
                s.name = "GameSkin";
                foreach (GUIStyle style in new[] { s.box, s.button, s.label, s.textField, s.textArea, s.toggle }) style.margin = new RectOffset(4, 4, 4, 4);
                s.box.padding = new RectOffset(4, 4, 4, 4);
                s.box.alignment = TextAnchor.UpperCenter;
                s.button.padding = new RectOffset(6, 6, 3, 3);
                s.button.alignment = TextAnchor.MiddleCenter;
                s.label.padding = new RectOffset(2, 2, 1, 2);
                s.label.wordWrap = true;
                s.textField.padding = new RectOffset(3, 3, 3, 3);
                s.textArea.padding = new RectOffset(3, 3, 3, 3);
                s.textArea.wordWrap = true;
                s.window.padding = new RectOffset(8, 8, 20, 8);
                s.window.alignment = TextAnchor.UpperCenter;
                return s_builtinSkin = s;
            }
        }

        // Unity starts every OnGUI with the default skin and a neutral state.
        internal static void ResetState()
        {
            enabled = true;
            color = Color.white;
            matrix = Matrix4x4.identity;
            depth = 0;
            s_skin = null;
        }

        /// <summary>
        /// Box and Label pass only their kind and text to GuiRecorder and ignore position and
        /// style, where Unity draws them.
        /// </summary>
        public static void Box(Rect position, string text) => GuiRecorder.Draw("Box", text);
        public static void Box(Rect position, string text, GUIStyle style) => GuiRecorder.Draw("Box", text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GuiRecorder.Draw("Label", content?.text);
        // A texture over the whole screen tints what the player sees (a fade to black); smaller ones are art and are not recorded.
        public static void DrawTexture(Rect position, Texture image)
        {
            if (position.x > 0f || position.y > 0f || position.width < Screen.width || position.height < Screen.height || color.a <= 0f) return;
            GuiRecorder.Draw("Overlay", "screen tinted " + color.r.ToString("0.##", CultureInfo.InvariantCulture) + "," + color.g.ToString("0.##", CultureInfo.InvariantCulture) + "," +
                color.b.ToString("0.##", CultureInfo.InvariantCulture) + " at " + (int)Math.Round(color.a * 100f) + "%");
        }
        /// <summary>
        /// Draws nothing here; BeginGroup, EndGroup and FocusControl are empty too, so there is no
        /// clipping, offset or focus as in Unity.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        public static void FocusControl(string name) { }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Areas, groups and spaces do nothing here, so no layout is computed.
        /// </summary>
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// Returns the scroll position unchanged, whereas Unity returns it moved by the player's
        /// scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => GuiRecorder.Draw("Label", text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Draw("Label", text);
        public static bool Button(string text, params GUILayoutOption[] options) => GuiRecorder.Button(text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GuiRecorder.Field(text, maxLength);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => GuiRecorder.Options("Toolbar", selected, texts);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => GuiRecorder.Options("Grid", selected, texts);

        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1f : 0f);
    }
}
