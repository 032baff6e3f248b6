using UnityEngine;

namespace LorbeRio.Shops.Dev;

/// <summary>
/// The dev menus' GUI row helpers: aligned button rows, a label with its own button(s) to the
/// right, and a click-to-type box, plus the key-event reader for such a box. Each row call draws
/// at the current position and moves it down.
/// </summary>
internal sealed class DevGui
{
    /// <summary>Height of one plain control row.</summary>
    public const float RowH = 22f;

    /// <summary>
    /// _y moves down with every row drawn, and Y lets a caller size a surrounding box afterwards.
    /// </summary>
    private float _x, _y, _w;

    /// <summary>Sets the left edge, top and width the following rows are drawn at.</summary>
    public void Begin(float x, float y, float w) { _x = x; _y = y; _w = w; }
    public float Y => _y;

    /// <summary>Vertical spacing between groups of rows.</summary>
    public void Space(float h = 6f) => _y += h;

    public void Label(string text, float h = RowH)
    {
        GUI.Label(new Rect(_x, _y, _w, h), text);
        _y += h;
    }

    /// <summary>A plain button taking the left edge and width given to Begin; returns true when
    /// it was clicked.</summary>
    public bool Button(string text, float h = RowH)
    {
        // The button is 2 px short of the row, which leaves a gap between stacked buttons.
        bool clicked = GUI.Button(new Rect(_x, _y, _w, h - 2), text);
        _y += h;
        return clicked;
    }

    /// <summary>A full-width row of equal buttons; returns the index that was clicked, or -1.</summary>
    public int Buttons(params string[] texts)
    {
        int clicked = -1;
        // Buttons are separated by 4 px gaps. Example: _w 300 with three buttons gives (300 - 8) /
        // 3 ≈ 97.3 each. With no texts nothing is drawn, but the row still advances.
        float bw = (_w - 4 * (texts.Length - 1)) / texts.Length;
        for (int i = 0; i < texts.Length; i++)
            if (GUI.Button(new Rect(_x + i * (bw + 4), _y, bw, 20), texts[i]))
                clicked = i;
        _y += RowH;
        return clicked;
    }

    /// <summary>A label with zero or more small buttons taking the row's right-hand side; returns
    /// the index clicked, or -1. The label's own width is _w minus the buttons'.</summary>
    public int LabelWithButtons(string text, params string[] buttons)
    {
        const float BtnW = 36f;
        // Example: _w 300 with two buttons leaves a 228 px label. Each button is drawn 2 px
        // narrower than its 36 px share.
        float labelW = _w - buttons.Length * BtnW;
        GUI.Label(new Rect(_x, _y, labelW, RowH), text);
        int clicked = -1;
        for (int i = 0; i < buttons.Length; i++)
            if (GUI.Button(new Rect(_x + labelW + i * BtnW, _y, BtnW - 2, 20), buttons[i]))
                clicked = i;
        _y += RowH;
        return clicked;
    }

    /// <summary>A click-to-edit box: click to start typing, click again to stop; while active it
    /// shows a trailing "_" cursor. <paramref name="focused"/> holds the id of the box being edited,
    /// so the caller must pass the same variable on every draw.</summary>
    public void TextBox(string id, string label, string value, ref string focused, float labelW = 90f)
    {
        GUI.Label(new Rect(_x, _y, labelW, RowH), label);
        // focused holds a single id, so among boxes that share the variable only one is active at
        // a time.
        bool active = focused == id;
        if (GUI.Button(new Rect(_x + labelW, _y, _w - labelW, 20), value + (active ? "_" : "")))
            focused = active ? null : id;
        _y += RowH;
    }

    /// <summary>Apply this frame's key events to a box's current text: backspace deletes, a newline
    /// ends editing, any other control character is dropped, anything printable appends.</summary>
    public static string Type(string value, string typed, out bool done)
    {
        done = false;
        var sb = new System.Text.StringBuilder(value ?? "");
        var events = typed ?? "";
        for (int i = 0; i < events.Length; i++)
        {
            char c = events[i];
            // A backspace on empty text is ignored, and events apply in order, so "ab\b" leaves
            // "a".
            if (c == '\b') { if (sb.Length > 0) sb.Length--; }
            else if (c == '\n' || c == '\r') done = true;
            else if (!char.IsControl(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    public void Box(Rect r, string title) => GUI.Box(r, title);
}
