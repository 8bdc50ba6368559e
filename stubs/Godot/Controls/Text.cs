// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Label, LabelSettings,
// LineEdit, TextEdit, RichTextLabel (minimum sizes from the plain font metric; typing edits the text).
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Godot;

public partial class LabelSettings : Resource
{
    public float LineSpacing { get; set; } = 3;
    public float ParagraphSpacing { get; set; }
    public Font? Font { get; set; }
    public int FontSize { get; set; } = 16;
    public Color FontColor { get; set; } = Colors.White;
    public int OutlineSize { get; set; }
    public Color OutlineColor { get; set; } = Colors.White;
    public int ShadowSize { get; set; } = 1;
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0);
    public Vector2 ShadowOffset { get; set; } = new(1, 1);
}

public partial class Label : Control
{
    public new class SignalName : Control.SignalName { }
    public new class MethodName : Control.MethodName { }
    public new class PropertyName : Control.PropertyName
    {
        public static readonly StringName Text = "text";
        public static readonly StringName VisibleRatio = "visible_ratio";
        public static readonly StringName VisibleCharacters = "visible_characters";
    }

    private string _text = "";
    private TextServer.AutowrapMode _autowrap;
    private LabelSettings? _settings;

    public Label()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public Label(string text) : this() { Text = text; }

    public string Text
    {
        get => _text;
        set
        {
            if (_text == value) return;
            _text = value ?? "";
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    public LabelSettings? LabelSettings { get => _settings; set { _settings = value; UpdateMinimumSize(); } }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get => _autowrap; set { _autowrap = value; UpdateMinimumSize(); } }
    public TextServer.LineBreakFlag AutowrapTrimFlags { get; set; }
    public TextServer.JustificationFlag JustificationFlags { get; set; }
    public string ParagraphSeparator { get; set; } = "\\n";
    public bool ClipText { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public string EllipsisChar { get; set; } = "…";
    public bool Uppercase { get; set; }
    public float[] TabStops { get; set; } = System.Array.Empty<float>();
    public int LinesSkipped { get; set; }
    public int MaxLinesVisible { get; set; } = -1;
    public int VisibleCharacters { get; set; } = -1;
    public TextServer.VisibleCharactersBehavior VisibleCharactersBehavior { get; set; }
    public float VisibleRatio { get; set; } = 1;
    public TextDirection TextDirection { get; set; }
    public string Language { get; set; } = "";

    private Font LabelFont => _settings?.Font ?? GetThemeFont("font");
    private int LabelFontSize => _settings != null ? _settings.FontSize : GetThemeFontSize("font_size");
    private float LineSpacing => _settings?.LineSpacing ?? GetThemeConstant("line_spacing");

    private string Shown => Uppercase ? _text.ToUpperInvariant() : _text;

    private System.Collections.Generic.List<string> Lines()
    {
        var style = GetThemeStylebox("normal");
        float width = Size.X - style.GetMinimumSize().X;
        var lines = LabelFont.WrapLines(Shown, _autowrap != TextServer.AutowrapMode.Off ? Math.Max(1, width) : -1, LabelFontSize, _autowrap != TextServer.AutowrapMode.Off);
        if (LinesSkipped > 0) lines = lines.Skip(LinesSkipped).ToList();
        if (MaxLinesVisible >= 0 && lines.Count > MaxLinesVisible) lines = lines.Take(MaxLinesVisible).ToList();
        return lines;
    }

    public int GetLineCount() => LabelFont.WrapLines(Shown, _autowrap != TextServer.AutowrapMode.Off ? Math.Max(1, Size.X - GetThemeStylebox("normal").GetMinimumSize().X) : -1, LabelFontSize, _autowrap != TextServer.AutowrapMode.Off).Count;
    public int GetVisibleLineCount() => Lines().Count;
    /// <summary>
    /// The line argument is ignored and every line has the plain font height. Godot returns the
    /// height of the given line, or the tallest line when the argument is -1.
    /// </summary>
    public int GetLineHeight(int line = -1) => (int)LabelFont.GetHeight(LabelFontSize);
    public int GetTotalCharacterCount() => _text.Length;

    internal override Vector2 EngineMinimumSize()
    {
        var style = GetThemeStylebox("normal");
        var font = LabelFont;
        int fs = LabelFontSize;
        var lines = Lines();
        int count = Math.Max(1, lines.Count);
        float h = count * font.GetHeight(fs) + (count - 1) * LineSpacing;
        float w = _autowrap != TextServer.AutowrapMode.Off || ClipText || TextOverrunBehavior != TextServer.OverrunBehavior.NoTrimming
            ? 0
            : lines.Count == 0 ? 0 : lines.Max(l => font.GetStringSize(l, HorizontalAlignment.Left, -1, fs).X);
        if (_text.Length == 0 && _autowrap == TextServer.AutowrapMode.Off) w = 0;
        return new Vector2(w, h) + style.GetMinimumSize();
    }

    internal override void OwnSizeChanged()
    {
        if (_autowrap != TextServer.AutowrapMode.Off) UpdateMinimumSize();
    }
}

public partial class LineEdit : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
        public static readonly StringName TextChangeRejected = "text_change_rejected";
        public static readonly StringName TextSubmitted = "text_submitted";
        public static readonly StringName EditingToggled = "editing_toggled";
    }
    public new class MethodName : Control.MethodName
    {
        public static readonly StringName Clear = "clear";
        public static readonly StringName SelectAll = "select_all";
    }
    public new class PropertyName : Control.PropertyName
    {
        public static readonly StringName Text = "text";
    }

    public enum MenuItems : long { Cut = 0, Copy = 1, Paste = 2, Clear = 3, SelectAll = 4, Undo = 5, Redo = 6 }
    public enum VirtualKeyboardTypeEnum : long { Default = 0, Multiline = 1, Number = 2, NumberDecimal = 3, Phone = 4, EmailAddress = 5, Password = 6, Url = 7 }
    public enum ExpandMode : long { OriginalSize = 0, FitToText = 1, FitToLineEdit = 2 }

    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextChangeRejectedEventHandler(string rejectedSubstring);
    public delegate void TextSubmittedEventHandler(string newText);
    public delegate void EditingToggledEventHandler(bool toggledOn);

    public event TextChangedEventHandler TextChanged { add => AddSignalHandler(SignalName.TextChanged, value); remove => RemoveSignalHandler(SignalName.TextChanged, value); }
    public event TextChangeRejectedEventHandler TextChangeRejected { add => AddSignalHandler(SignalName.TextChangeRejected, value); remove => RemoveSignalHandler(SignalName.TextChangeRejected, value); }
    public event TextSubmittedEventHandler TextSubmitted { add => AddSignalHandler(SignalName.TextSubmitted, value); remove => RemoveSignalHandler(SignalName.TextSubmitted, value); }
    public event EditingToggledEventHandler EditingToggled { add => AddSignalHandler(SignalName.EditingToggled, value); remove => RemoveSignalHandler(SignalName.EditingToggled, value); }

    private string _text = "";
    private int _caret;
    private int _maxLength;
    private bool _editing;
    private int _selFrom = -1, _selTo = -1;

    public LineEdit()
    {
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.Ibeam;
    }

    public string Text
    {
        get => _text;
        set
        {
            string v = value ?? "";
            if (_maxLength > 0 && v.Length > _maxLength) v = v[.._maxLength];
            _text = v;
            _caret = Math.Min(_caret, _text.Length);
            Deselect();
            if (ExpandToTextLength) UpdateMinimumSize();
            QueueRedraw();
        }
    }

    public string PlaceholderText { get; set; } = "";
    public HorizontalAlignment Alignment { get; set; }
    public int MaxLength { get => _maxLength; set { _maxLength = Math.Max(0, value); Text = _text; } }
    public bool Editable { get; set; } = true;
    public bool KeepEditingOnTextSubmit { get; set; }
    public bool ExpandToTextLength { get; set; }
    public bool ContextMenuEnabled { get; set; } = true;
    public bool EmojiMenuEnabled { get; set; } = true;
    public bool BackspaceDeletesCompositeCharacterEnabled { get; set; }
    public bool ClearButtonEnabled { get; set; }
    public bool ShortcutKeysEnabled { get; set; } = true;
    public bool MiddleMousePasteEnabled { get; set; } = true;
    public bool SelectingEnabled { get; set; } = true;
    public bool DeselectOnFocusLossEnabled { get; set; } = true;
    public bool DragAndDropSelectionEnabled { get; set; } = true;
    public bool Flat { get; set; }
    public bool DrawControlChars { get; set; }
    public bool SelectAllOnFocus { get; set; }
    public bool VirtualKeyboardEnabled { get; set; } = true;
    public bool VirtualKeyboardShowOnFocus { get; set; } = true;
    public VirtualKeyboardTypeEnum VirtualKeyboardType { get; set; }
    public bool CaretBlink { get; set; }
    public float CaretBlinkInterval { get; set; } = 0.65f;
    public int CaretColumn { get => _caret; set => _caret = Math.Clamp(value, 0, _text.Length); }
    public bool CaretForceDisplayed { get; set; }
    public bool CaretMidGrapheme { get; set; }
    public bool Secret { get; set; }
    public string SecretCharacter { get; set; } = "•";
    public TextDirection TextDirection { get; set; }
    public string Language { get; set; } = "";
    public Texture2D? RightIcon { get; set; }

    public void Clear() => Text = "";
    public void SelectAll() { if (SelectingEnabled) { _selFrom = 0; _selTo = _text.Length; } }
    /// <summary>
    /// The columns are stored as given in this stub. Godot clamps them to the text length.
    /// </summary>
    public void Select(int from = 0, int to = -1) { _selFrom = from; _selTo = to < 0 ? _text.Length : to; }
    public void Deselect() { _selFrom = _selTo = -1; }
    public bool HasSelection() => _selFrom >= 0 && _selTo > _selFrom;
    public string GetSelectedText() => HasSelection() ? _text[_selFrom.._selTo] : "";
    public int GetSelectionFromColumn() => _selFrom;
    public int GetSelectionToColumn() => _selTo;
    public bool IsEditing() => _editing;
    public void Edit(bool hideFocus = false) { if (!_editing) { _editing = true; Emit(SignalName.EditingToggled, true); } }
    public void Unedit() { if (_editing) { _editing = false; Emit(SignalName.EditingToggled, false); } }
    public void InsertTextAtCaret(string text) => Insert(text);
    public void DeleteText(int fromColumn, int toColumn)
    {
        _text = _text.Remove(fromColumn, Math.Max(0, toColumn - fromColumn));
        _caret = Math.Min(_caret, _text.Length);
    }
    public void DeleteCharAtCaret() => DeleteText(_caret, Math.Min(_text.Length, _caret + 1));
    /// <summary>
    /// GetScrollOffset is fixed at zero because this stub never scrolls its text, and IsMenuVisible
    /// is fixed at false because it has no context menu. In Godot the offset follows the caret when
    /// the text is wider than the field, and the menu can open on right click.
    /// </summary>
    public int GetScrollOffset() => 0;
    public bool IsMenuVisible() => false;

    private void Changed()
    {
        if (ExpandToTextLength) UpdateMinimumSize();
        QueueRedraw();
        Emit(SignalName.TextChanged, _text);
    }

    private void DeleteSelection()
    {
        if (!HasSelection()) return;
        _text = _text.Remove(_selFrom, _selTo - _selFrom);
        _caret = _selFrom;
        Deselect();
    }

    private void Insert(string s)
    {
        DeleteSelection();
        if (_maxLength > 0 && _text.Length + s.Length > _maxLength)
        {
            int room = Math.Max(0, _maxLength - _text.Length);
            Emit(SignalName.TextChangeRejected, s[room..]);
            s = s[..room];
        }
        if (s.Length == 0) return;
        _text = _text.Insert(_caret, s);
        _caret += s.Length;
    }

    internal override void EngineGuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            if (Editable) Edit();
            // A left click always puts the caret at the end of the text in this stub. Godot places
            // it at the column under the mouse.
            _caret = _text.Length;
            AcceptEvent();
            return;
        }
        if (@event is not InputEventKey { Pressed: true } k) return;
        if (!Editable) return;
        if (InputMap.EventIsAction(k, "ui_text_submit", true) || k.Keycode is Key.Enter or Key.KpEnter)
        {
            Emit(SignalName.TextSubmitted, _text);
            if (!KeepEditingOnTextSubmit) Unedit();
            AcceptEvent();
            return;
        }
        string before = _text;
        bool handled = true;
        if (k.CtrlPressed || k.MetaPressed)
        {
            // Only select all, copy, cut and paste are handled, and they are matched by raw key
            // codes. Godot's undo, redo and word-wise shortcuts are left unhandled here.
            switch (k.Keycode)
            {
                case Key.A: SelectAll(); break;
                case Key.C: DisplayServer.ClipboardSet(GetSelectedText()); break;
                case Key.X: DisplayServer.ClipboardSet(GetSelectedText()); DeleteSelection(); break;
                case Key.V: Insert(DisplayServer.ClipboardGet().Replace("\n", "")); break;
                default: handled = false; break;
            }
        }
        else
        {
            switch (k.Keycode)
            {
                case Key.Backspace:
                    if (HasSelection()) DeleteSelection();
                    else if (_caret > 0) { _text = _text.Remove(_caret - 1, 1); _caret--; }
                    break;
                case Key.Delete:
                    if (HasSelection()) DeleteSelection();
                    else if (_caret < _text.Length) _text = _text.Remove(_caret, 1);
                    break;
                case Key.Left: _caret = Math.Max(0, _caret - 1); Deselect(); break;
                case Key.Right: _caret = Math.Min(_text.Length, _caret + 1); Deselect(); break;
                case Key.Home: _caret = 0; Deselect(); break;
                case Key.End: _caret = _text.Length; Deselect(); break;
                default:
                    if (k.Unicode >= 32 && k.Unicode != 127) Insert(char.ConvertFromUtf32((int)k.Unicode));
                    else handled = false;
                    break;
            }
        }
        if (!_editing && handled) Edit();
        if (_text != before) Changed();
        if (handled) AcceptEvent();
    }

    internal override void NotificationCore(int what)
    {
        if (what == (int)NotificationFocusEnter)
        {
            if (SelectAllOnFocus) SelectAll();
            if (Editable) Edit();
            if (VirtualKeyboardEnabled && VirtualKeyboardShowOnFocus) DisplayServer.VirtualKeyboardShow(_text);
        }
        else if (what == (int)NotificationFocusExit)
        {
            if (DeselectOnFocusLossEnabled) Deselect();
            Unedit();
            DisplayServer.VirtualKeyboardHide();
        }
        base.NotificationCore(what);
    }

    internal override Vector2 EngineMinimumSize()
    {
        var style = GetThemeStylebox("normal");
        var font = GetThemeFont("font");
        int fs = GetThemeFontSize("font_size");
        // RightIcon and the clear button add no width here. Godot widens the minimum size to fit
        // them.
        float w = font.GetCharSize('M', fs).X * GetThemeConstant("minimum_character_width");
        if (ExpandToTextLength) w = Math.Max(w, font.GetStringSize(_text, HorizontalAlignment.Left, -1, fs).X + 1);
        return new Vector2(w, font.GetHeight(fs)) + style.GetMinimumSize();
    }
}

public partial class TextEdit : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
        public static readonly StringName TextSet = "text_set";
        public static readonly StringName CaretChanged = "caret_changed";
    }
    public new class MethodName : Control.MethodName { }
    public new class PropertyName : Control.PropertyName
    {
        public static readonly StringName Text = "text";
    }

    public enum LineWrappingMode : long { None = 0, Boundary = 1 }

    public event Action TextChanged { add => AddSignalHandler(SignalName.TextChanged, value); remove => RemoveSignalHandler(SignalName.TextChanged, value); }
    public event Action TextSet { add => AddSignalHandler(SignalName.TextSet, value); remove => RemoveSignalHandler(SignalName.TextSet, value); }
    public event Action CaretChanged { add => AddSignalHandler(SignalName.CaretChanged, value); remove => RemoveSignalHandler(SignalName.CaretChanged, value); }

    private string _text = "";
    private int _caret;

    public TextEdit()
    {
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.Ibeam;
    }

    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? "";
            _caret = _text.Length;
            QueueRedraw();
            Emit(SignalName.TextSet);
        }
    }

    public string PlaceholderText { get; set; } = "";
    public bool Editable { get; set; } = true;
    public bool ContextMenuEnabled { get; set; } = true;
    public bool ShortcutKeysEnabled { get; set; } = true;
    public bool SelectingEnabled { get; set; } = true;
    public LineWrappingMode WrapMode { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;
    public bool ScrollFitContentHeight { get; set; }
    public bool ScrollFitContentWidth { get; set; }
    public bool VirtualKeyboardEnabled { get; set; } = true;
    public bool CaretBlink { get; set; }

    public void Clear() => Text = "";
    public int GetLineCount() => _text.Split('\n').Length;
    public string GetLine(int line) => _text.Split('\n') is var l && line >= 0 && line < l.Length ? l[line] : "";
    /// <summary>
    /// caretIndex is ignored because this stub keeps a single caret. Godot can hold several carets
    /// and picks one by this index, where -1 means all of them. The same holds for GetCaretColumn
    /// and GetCaretLine.
    /// </summary>
    public void InsertTextAtCaret(string text, int caretIndex = -1)
    {
        _text = _text.Insert(_caret, text);
        _caret += text.Length;
        Emit(SignalName.TextChanged);
    }
    public int GetCaretColumn(int caretIndex = 0) => _caret - (_text.LastIndexOf('\n', Math.Max(0, _caret - 1)) + 1);
    public int GetCaretLine(int caretIndex = 0) => _text[.._caret].Count(c => c == '\n');

    internal override void EngineGuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) { AcceptEvent(); return; }
        if (@event is not InputEventKey { Pressed: true } k || !Editable) return;
        string before = _text;
        bool handled = true;
        // Up, Down, Home, End and Ctrl shortcuts are left unhandled in this stub. Godot moves the
        // caret between lines and to line ends, and runs the clipboard and undo shortcuts.
        switch (k.Keycode)
        {
            case Key.Backspace: if (_caret > 0) { _text = _text.Remove(_caret - 1, 1); _caret--; } break;
            case Key.Delete: if (_caret < _text.Length) _text = _text.Remove(_caret, 1); break;
            case Key.Left: _caret = Math.Max(0, _caret - 1); break;
            case Key.Right: _caret = Math.Min(_text.Length, _caret + 1); break;
            case Key.Enter or Key.KpEnter: _text = _text.Insert(_caret, "\n"); _caret++; break;
            default:
                if (k.Unicode >= 32 && k.Unicode != 127 && !k.CtrlPressed) { var s = char.ConvertFromUtf32((int)k.Unicode); _text = _text.Insert(_caret, s); _caret += s.Length; }
                else handled = false;
                break;
        }
        if (_text != before) { QueueRedraw(); Emit(SignalName.TextChanged); }
        if (handled) AcceptEvent();
    }

    internal override Vector2 EngineMinimumSize()
    {
        var style = GetThemeStylebox("normal");
        var font = GetThemeFont("font");
        int fs = GetThemeFontSize("font_size");
        float h = font.GetHeight(fs);
        if (ScrollFitContentHeight)
            h = Math.Max(1, font.WrapLines(_text, WrapMode == LineWrappingMode.Boundary ? Size.X - style.GetMinimumSize().X : -1, fs).Count) * (font.GetHeight(fs) + GetThemeConstant("line_spacing"));
        return new Vector2(0, h) + style.GetMinimumSize();
    }
}

public partial class RichTextLabel : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName MetaClicked = "meta_clicked";
        public static readonly StringName MetaHoverStarted = "meta_hover_started";
        public static readonly StringName MetaHoverEnded = "meta_hover_ended";
        public static readonly StringName Finished = "finished";
    }
    public new class MethodName : Control.MethodName { }
    public new class PropertyName : Control.PropertyName
    {
        public static readonly StringName Text = "text";
        public static readonly StringName VisibleRatio = "visible_ratio";
    }

    public delegate void MetaClickedEventHandler(Variant meta);
    public delegate void MetaHoverStartedEventHandler(Variant meta);
    public delegate void MetaHoverEndedEventHandler(Variant meta);

    public event MetaClickedEventHandler MetaClicked { add => AddSignalHandler(SignalName.MetaClicked, value); remove => RemoveSignalHandler(SignalName.MetaClicked, value); }
    public event MetaHoverStartedEventHandler MetaHoverStarted { add => AddSignalHandler(SignalName.MetaHoverStarted, value); remove => RemoveSignalHandler(SignalName.MetaHoverStarted, value); }
    public event MetaHoverEndedEventHandler MetaHoverEnded { add => AddSignalHandler(SignalName.MetaHoverEnded, value); remove => RemoveSignalHandler(SignalName.MetaHoverEnded, value); }
    public event Action Finished { add => AddSignalHandler(SignalName.Finished, value); remove => RemoveSignalHandler(SignalName.Finished, value); }

    private string _text = "";
    private bool _bbcode, _fit;

    public RichTextLabel()
    {
        ClipContents = true;
    }

    public string Text { get => _text; set { _text = value ?? ""; UpdateMinimumSize(); QueueRedraw(); } }
    public bool BbcodeEnabled { get => _bbcode; set { _bbcode = value; UpdateMinimumSize(); } }
    public bool FitContent { get => _fit; set { _fit = value; UpdateMinimumSize(); } }
    public bool ScrollActive { get; set; } = true;
    public bool ScrollFollowing { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;
    public int TabSize { get; set; } = 4;
    public bool ContextMenuEnabled { get; set; }
    public bool ShortcutKeysEnabled { get; set; } = true;
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public bool MetaUnderlined { get; set; } = true;
    public bool HintUnderlined { get; set; } = true;
    public bool Threaded { get; set; }
    public bool SelectionEnabled { get; set; }
    public int VisibleCharacters { get; set; } = -1;
    public float VisibleRatio { get; set; } = 1;

    /// <summary>The text without BBCode tags.</summary>
    public string GetParsedText() => _bbcode ? Regex.Replace(_text, @"\[/?[a-zA-Z_]+[^\]]*\]", "") : _text;

    public void AppendText(string bbcode) => Text = _text + bbcode;
    public void AddText(string text) => Text = _text + text;
    public void Clear() => Text = "";
    public void Newline() => Text = _text + "\n";
    public void ParseBbcode(string bbcode) => Text = bbcode;
    public int GetTotalCharacterCount() => GetParsedText().Length;

    private System.Collections.Generic.List<string> Lines()
    {
        var style = GetThemeStylebox("normal");
        float width = AutowrapMode != TextServer.AutowrapMode.Off ? Math.Max(1, Size.X - style.GetMinimumSize().X) : -1;
        return GetThemeFont("normal_font").WrapLines(GetParsedText(), width, GetThemeFontSize("normal_font_size"), AutowrapMode != TextServer.AutowrapMode.Off);
    }

    public int GetLineCount() => Lines().Count;
    /// <summary>
    /// This gives the same count as GetLineCount. Godot counts only the lines that fit in the
    /// visible area.
    /// </summary>
    public int GetVisibleLineCount() => Lines().Count;
    public int GetContentHeight()
    {
        var font = GetThemeFont("normal_font");
        int fs = GetThemeFontSize("normal_font_size");
        int n = Lines().Count;
        return (int)Math.Ceiling(n * font.GetHeight(fs) + Math.Max(0, n - 1) * GetThemeConstant("line_separation"));
    }
    public int GetContentWidth()
    {
        var font = GetThemeFont("normal_font");
        int fs = GetThemeFontSize("normal_font_size");
        var lines = Lines();
        return lines.Count == 0 ? 0 : (int)Math.Ceiling(lines.Max(l => font.GetStringSize(l, HorizontalAlignment.Left, -1, fs).X));
    }
    /// <summary>
    /// The first call creates a detached bar that nothing in this class reads or moves. Godot
    /// returns the label's own scroll bar, which scrolls the text.
    /// </summary>
    public VScrollBar GetVScrollBar() => _vbar ??= new VScrollBar();
    private VScrollBar? _vbar;

    internal override Vector2 EngineMinimumSize()
    {
        var style = GetThemeStylebox("normal").GetMinimumSize();
        if (!_fit) return style;
        return new Vector2(AutowrapMode == TextServer.AutowrapMode.Off ? GetContentWidth() : 0, GetContentHeight()) + style;
    }

    internal override void OwnSizeChanged()
    {
        if (_fit) UpdateMinimumSize();
    }
}
