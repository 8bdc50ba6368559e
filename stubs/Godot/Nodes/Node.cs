// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Node (the node tree,
// names and paths, groups, callbacks in Godot's order, processing, freeing).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Godot;

public partial class Node : GodotObject
{
    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Ready = "ready";
        public static readonly StringName Renamed = "renamed";
        public static readonly StringName TreeEntered = "tree_entered";
        public static readonly StringName TreeExiting = "tree_exiting";
        public static readonly StringName TreeExited = "tree_exited";
        public static readonly StringName ChildEnteredTree = "child_entered_tree";
        public static readonly StringName ChildExitingTree = "child_exiting_tree";
        public static readonly StringName ChildOrderChanged = "child_order_changed";
        public static readonly StringName ReplacingBy = "replacing_by";
    }

    public new class MethodName : GodotObject.MethodName
    {
        public static readonly StringName AddChild = "add_child";
        public static readonly StringName RemoveChild = "remove_child";
        public static readonly StringName MoveChild = "move_child";
        public static readonly StringName Reparent = "reparent";
        public static readonly StringName QueueFree = "queue_free";
        public static readonly StringName AddSibling = "add_sibling";
        public static readonly StringName SetProcess = "set_process";
        public static readonly StringName SetPhysicsProcess = "set_physics_process";
        public static readonly StringName SetProcessInput = "set_process_input";
        public static readonly StringName GetTree = "get_tree";
        public static readonly StringName GetNode = "get_node";
        public static readonly StringName GetParent = "get_parent";
        public static readonly StringName AddToGroup = "add_to_group";
        public static readonly StringName RemoveFromGroup = "remove_from_group";
        public static readonly StringName _Ready = "_ready";
        public static readonly StringName _Process = "_process";
        public static readonly StringName _PhysicsProcess = "_physics_process";
        public static readonly StringName _EnterTree = "_enter_tree";
        public static readonly StringName _ExitTree = "_exit_tree";
        public static readonly StringName _Input = "_input";
        public static readonly StringName _UnhandledInput = "_unhandled_input";
        public static readonly StringName _UnhandledKeyInput = "_unhandled_key_input";
        public static readonly StringName _ShortcutInput = "_shortcut_input";
    }

    public new class PropertyName : GodotObject.PropertyName
    {
        public static readonly StringName Name = "name";
        public static readonly StringName Owner = "owner";
        public static readonly StringName ProcessMode = "process_mode";
        public static readonly StringName ProcessPriority = "process_priority";
        public static readonly StringName UniqueNameInOwner = "unique_name_in_owner";
        public static readonly StringName SceneFilePath = "scene_file_path";
    }

    public enum ProcessModeEnum : long { Inherit = 0, Pausable = 1, WhenPaused = 2, Always = 3, Disabled = 4 }
    public enum InternalMode : long { Disabled = 0, Front = 1, Back = 2 }
    public enum ProcessThreadGroupEnum : long { Inherit = 0, MainThread = 1, SubThread = 2 }
    [Flags] public enum ProcessThreadMessagesEnum : long { Messages = 1, MessagesPhysics = 2 }
    public enum AutoTranslateModeEnum : long { Inherit = 0, Always = 1, Disabled = 2 }
    public enum PhysicsInterpolationModeEnum : long { Inherit = 0, On = 1, Off = 2 }
    [Flags] public enum DuplicateFlags : long { Signals = 1, Groups = 2, Scripts = 4, UseInstantiation = 8, InternalState = 16, Default = 15 }

    public const long NotificationEnterTree = 10;
    public const long NotificationExitTree = 11;
    public const long NotificationMovedInParent = 12;
    public const long NotificationReady = 13;
    public const long NotificationPaused = 14;
    public const long NotificationUnpaused = 15;
    public const long NotificationPhysicsProcess = 16;
    public const long NotificationProcess = 17;
    public const long NotificationParented = 18;
    public const long NotificationUnparented = 19;
    public const long NotificationSceneInstantiated = 20;
    public const long NotificationDragBegin = 21;
    public const long NotificationDragEnd = 22;
    public const long NotificationPathRenamed = 23;
    public const long NotificationChildOrderChanged = 24;
    public const long NotificationInternalProcess = 25;
    public const long NotificationInternalPhysicsProcess = 26;
    public const long NotificationPostEnterTree = 27;
    public const long NotificationDisabled = 28;
    public const long NotificationEnabled = 29;
    public const long NotificationResetPhysicsInterpolation = 2001;
    public const long NotificationEditorPreSave = 9001;
    public const long NotificationEditorPostSave = 9002;
    public const long NotificationWMMouseEnter = 1002;
    public const long NotificationWMMouseExit = 1003;
    public const long NotificationWMWindowFocusIn = 1004;
    public const long NotificationWMWindowFocusOut = 1005;
    public const long NotificationWMCloseRequest = 1006;
    public const long NotificationWMGoBackRequest = 1007;
    public const long NotificationWMSizeChanged = 1008;
    public const long NotificationWMDpiChange = 1009;
    public const long NotificationVpMouseEnter = 1010;
    public const long NotificationVpMouseExit = 1011;
    public const long NotificationWMPositionChanged = 1012;
    public const long NotificationOsMemoryWarning = 2009;
    public const long NotificationTranslationChanged = 2010;
    public const long NotificationWMAbout = 2011;
    public const long NotificationCrash = 2012;
    public const long NotificationOsImeUpdate = 2013;
    public const long NotificationApplicationResumed = 2014;
    public const long NotificationApplicationPaused = 2015;
    public const long NotificationApplicationFocusIn = 2016;
    public const long NotificationApplicationFocusOut = 2017;
    public const long NotificationTextServerChanged = 2018;

    public delegate void ChildEnteredTreeEventHandler(Node node);
    public delegate void ChildExitingTreeEventHandler(Node node);
    public delegate void ReplacingByEventHandler(Node node);

    public event Action Ready { add => AddSignalHandler(SignalName.Ready, value); remove => RemoveSignalHandler(SignalName.Ready, value); }
    public event Action Renamed { add => AddSignalHandler(SignalName.Renamed, value); remove => RemoveSignalHandler(SignalName.Renamed, value); }
    public event Action TreeEntered { add => AddSignalHandler(SignalName.TreeEntered, value); remove => RemoveSignalHandler(SignalName.TreeEntered, value); }
    public event Action TreeExiting { add => AddSignalHandler(SignalName.TreeExiting, value); remove => RemoveSignalHandler(SignalName.TreeExiting, value); }
    public event Action TreeExited { add => AddSignalHandler(SignalName.TreeExited, value); remove => RemoveSignalHandler(SignalName.TreeExited, value); }
    public event ChildEnteredTreeEventHandler ChildEnteredTree { add => AddSignalHandler(SignalName.ChildEnteredTree, value); remove => RemoveSignalHandler(SignalName.ChildEnteredTree, value); }
    public event ChildExitingTreeEventHandler ChildExitingTree { add => AddSignalHandler(SignalName.ChildExitingTree, value); remove => RemoveSignalHandler(SignalName.ChildExitingTree, value); }
    public event Action ChildOrderChanged { add => AddSignalHandler(SignalName.ChildOrderChanged, value); remove => RemoveSignalHandler(SignalName.ChildOrderChanged, value); }
    public event ReplacingByEventHandler ReplacingBy { add => AddSignalHandler(SignalName.ReplacingBy, value); remove => RemoveSignalHandler(SignalName.ReplacingBy, value); }

    private static long _autoNameCounter;

    private StringName _name = new();
    private Node? _parent;
    private readonly List<Node> _children = new();
    private InternalMode _internal;
    internal SceneTree? TreeRef;
    private Node? _owner;
    private HashSet<string>? _groups;
    private bool _readyFirst = true;
    private bool _readyNotified;
    private bool _processing, _physicsProcessing, _processingInput, _processingUnhandledInput, _processingUnhandledKeyInput, _processingShortcutInput, _processingInternal;
    private ProcessModeEnum _processMode = ProcessModeEnum.Inherit;
    private bool _uniqueNameInOwner;
    private string _sceneFilePath = "";
    private int _processPriority;

    public Node() { }

    // ------------------------------------------------------------------ virtual callbacks

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _ShortcutInput(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _UnhandledKeyInput(InputEvent @event) { }
    public virtual string[] _GetConfigurationWarnings() => System.Array.Empty<string>();

    /// <summary>Runs a game callback; an exception is logged and the frame goes on, as in Godot.</summary>
    internal static void Guard(Action a)
    {
        try { a(); }
        catch (Exception e) { GD.ReportException(e); }
    }

    private bool Overrides(string method)
    {
        var m = GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
        return m != null && m.DeclaringType != null && m.DeclaringType.Assembly != typeof(Node).Assembly;
    }

    // ------------------------------------------------------------------ names

    public StringName Name
    {
        get => _name;
        set
        {
            string n = ValidateName(value ?? "");
            if (n == _name.ToString()) return;
            _name = n;
            if (_parent != null) _parent.ValidateChildName(this, true);
            Emit(SignalName.Renamed);
        }
    }

    public void SetName(string name) => Name = name;
    public void SetName(StringName name) => Name = name;
    public StringName GetName() => _name;

    private static string ValidateName(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (char c in name) sb.Append(c is '.' or ':' or '@' or '/' or '"' or '%' ? '_' : c);
        return sb.ToString();
    }

    private void ValidateChildName(Node child, bool forceReadable)
    {
        string name = child._name;
        if (name.Length == 0)
        {
            string cls = child.GetType().Assembly == typeof(Node).Assembly ? child.GetClass() : child.GetType().Name;
            if (forceReadable)
            {
                name = cls;
                int n = 2;
                while (_children.Any(c => c != child && c._name.ToString() == name)) name = cls + n++;
            }
            else name = $"@{cls}@{System.Threading.Interlocked.Increment(ref _autoNameCounter)}";
            child._name = name;
            return;
        }
        if (!_children.Any(c => c != child && c._name.ToString() == name)) return;
        if (forceReadable)
        {
            string stem = name.TrimEnd("0123456789".ToCharArray());
            int n = name.Length > stem.Length ? int.Parse(name[stem.Length..]) + 1 : 2;
            if (stem.Length == 0) stem = name;
            string candidate;
            do candidate = stem + n++; while (_children.Any(c => c != child && c._name.ToString() == candidate));
            child._name = candidate;
        }
        else child._name = $"@{name}@{System.Threading.Interlocked.Increment(ref _autoNameCounter)}";
    }

    // ------------------------------------------------------------------ children

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null) { GD.PushError("AddChild: the node is null."); return; }
        if (node == this) { GD.PushError($"Can't add child '{node.Name}' to itself."); return; }
        if (!IsInstanceValid(node)) { GD.PushError("AddChild: the node was freed."); return; }
        if (node._parent != null)
        {
            GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            return;
        }
        if (node.IsAncestorOf(this)) { GD.PushError($"Can't add child '{node.Name}' to '{Name}': it is an ancestor."); return; }

        ValidateChildName(node, forceReadableName);
        node._internal = @internal;
        int index = @internal switch
        {
            InternalMode.Front => _children.Count(c => c._internal == InternalMode.Front),
            InternalMode.Back => _children.Count,
            _ => _children.Count - _children.Count(c => c._internal == InternalMode.Back),
        };
        _children.Insert(index, node);
        node._parent = this;
        node.NotifyGuarded((int)NotificationParented);
        if (TreeRef != null)
        {
            node.PropagateEnterTree(TreeRef);
            node.PropagateReady();
        }
        ChildAdded(node);
        Emit(SignalName.ChildOrderChanged);
    }

    /// <summary>What a subclass does when a child joins it (containers re-sort).</summary>
    internal virtual void ChildAdded(Node child) { }
    internal virtual void ChildRemoved(Node child) { }
    internal virtual void ChildMoved(Node child) { }

    public void AddSibling(Node sibling, bool forceReadableName = false)
    {
        if (_parent == null) { GD.PushError("AddSibling: the node has no parent."); return; }
        _parent.AddChild(sibling, forceReadableName, _internal);
        _parent.MoveChild(sibling, GetIndex(true) + 1);
    }

    public void RemoveChild(Node node)
    {
        if (node == null || node._parent != this) { GD.PushError($"Cannot remove child '{node?.Name}' as it is not a child of this node."); return; }
        if (node.TreeRef != null) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
        if (node._owner != null && !node._owner.IsAncestorOrSelf(this)) node.ClearOwnersOutside(this);
        node.PropagateAfterExitTree();
        node.NotifyGuarded((int)NotificationUnparented);
        ChildRemoved(node);
        if (!IsFreed) Emit(SignalName.ChildOrderChanged);
    }

    private bool IsAncestorOrSelf(Node n) => n == this || IsAncestorOf(n);

    private void ClearOwnersOutside(Node oldParent)
    {
        if (_owner != null && (_owner == oldParent || _owner.IsAncestorOf(oldParent))) _owner = null;
        foreach (var c in _children) c.ClearOwnersOutside(oldParent);
    }

    public void Reparent(Node newParent, bool keepGlobalTransform = true)
    {
        if (_parent == newParent) return;
        Vector2? global = keepGlobalTransform ? ReparentKeep() : null;
        _parent?.RemoveChild(this);
        newParent.AddChild(this);
        if (global.HasValue) ReparentRestore(global.Value);
    }

    internal virtual Vector2? ReparentKeep() => null;
    internal virtual void ReparentRestore(Vector2 global) { }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode == null || childNode._parent != this) { GD.PushError("MoveChild: not a child of this node."); return; }
        var group = _children.Where(c => c._internal == childNode._internal).ToList();
        if (toIndex < 0) toIndex += group.Count;
        toIndex = Math.Clamp(toIndex, 0, group.Count - 1);
        int from = _children.IndexOf(childNode);
        int offset = _children.IndexOf(group[0]);
        int target = offset + toIndex;
        if (target == from) return;
        _children.RemoveAt(from);
        _children.Insert(target, childNode);
        foreach (var c in _children) c.NotifyGuarded((int)NotificationMovedInParent);
        ChildMoved(childNode);
        NotifyGuarded((int)NotificationChildOrderChanged);
        Emit(SignalName.ChildOrderChanged);
    }

    private IEnumerable<Node> Visible(bool includeInternal) => includeInternal ? _children : _children.Where(c => c._internal == InternalMode.Disabled);

    public int GetChildCount(bool includeInternal = false) => includeInternal ? _children.Count : _children.Count(c => c._internal == InternalMode.Disabled);

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(Visible(includeInternal).ToList());

    internal IReadOnlyList<Node> ChildList => _children;

    public Node? GetChild(int idx, bool includeInternal = false)
    {
        var list = Visible(includeInternal).ToList();
        if (idx < 0) idx += list.Count;
        if (idx < 0 || idx >= list.Count) { GD.PushError($"Index p_index = {idx} is out of bounds ({list.Count})."); return null; }
        return list[idx];
    }

    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal)!;
    public T? GetChildOrNull<T>(int idx, bool includeInternal = false) where T : class
    {
        var list = Visible(includeInternal).ToList();
        if (idx < 0) idx += list.Count;
        return idx >= 0 && idx < list.Count ? list[idx] as T : null;
    }

    public int GetIndex(bool includeInternal = false)
    {
        if (_parent == null) return -1;
        return (includeInternal ? _parent._children : _parent._children.Where(c => c._internal == _internal).ToList()).IndexOf(this);
    }

    public Node? GetParent() => _parent;
    public T GetParent<T>() where T : class => (T)(object)_parent!;
    public T? GetParentOrNull<T>() where T : class => _parent as T;

    public Node? Owner
    {
        get => _owner;
        // Godot's Owner setter rejects, with an error, an owner that is not an ancestor of the
        // node; this stub stores any node, or null, without that check.
        set => _owner = value;
    }

    public void SetOwner(Node? owner) => Owner = owner;
    public Node? GetOwner() => _owner;
    public T GetOwner<T>() where T : class => (T)(object)_owner!;
    public T? GetOwnerOrNull<T>() where T : class => _owner as T;

    public bool UniqueNameInOwner { get => _uniqueNameInOwner; set => _uniqueNameInOwner = value; }
    public void SetUniqueNameInOwner(bool enable) => _uniqueNameInOwner = enable;
    public bool IsUniqueNameInOwner() => _uniqueNameInOwner;

    public string SceneFilePath { get => _sceneFilePath; set => _sceneFilePath = value ?? ""; }
    public void SetSceneFilePath(string sceneFilePath) => SceneFilePath = sceneFilePath;
    public string GetSceneFilePath() => _sceneFilePath;

    public bool IsAncestorOf(Node node)
    {
        for (var p = node?._parent; p != null; p = p._parent) if (p == this) return true;
        return false;
    }

    public bool IsGreaterThan(Node node)
    {
        var a = PathFromRoot(this);
        var b = PathFromRoot(node);
        int i = 0;
        while (i < a.Count && i < b.Count && a[i] == b[i]) i++;
        if (i == a.Count) return false;
        if (i == b.Count) return true;
        return a[i].GetIndex(true) > b[i].GetIndex(true);
    }

    private static List<Node> PathFromRoot(Node n)
    {
        var list = new List<Node>();
        for (var p = n; p != null; p = p._parent) list.Insert(0, p);
        return list;
    }

    // ------------------------------------------------------------------ paths

    public NodePath GetPath()
    {
        if (TreeRef == null) { GD.PushError("Cannot get path of node as it is not in a scene tree."); return new NodePath(); }
        var names = new List<string>();
        for (var p = this; p != null; p = p._parent) names.Insert(0, p._name);
        return new NodePath("/" + string.Join("/", names));
    }

    /// <summary>
    /// The useUniquePath argument is ignored in this stub: the path is always built from ".." steps
    /// and plain child names. Godot, when it is true, can shorten the path with a %-prefixed unique
    /// name.
    /// </summary>
    public NodePath GetPathTo(Node node, bool useUniquePath = false)
    {
        if (node == this) return new NodePath(".");
        var a = PathFromRoot(this);
        var b = PathFromRoot(node);
        if (a[0] != b[0]) { GD.PushError("GetPathTo: the nodes have no common ancestor."); return new NodePath(); }
        int i = 0;
        while (i < a.Count && i < b.Count && a[i] == b[i]) i++;
        var parts = new List<string>();
        for (int k = i; k < a.Count; k++) parts.Add("..");
        for (int k = i; k < b.Count; k++) parts.Add(b[k]._name);
        return new NodePath(string.Join("/", parts));
    }

    private Node? Resolve(NodePath path)
    {
        if (path == null || path.IsEmpty) return null;
        Node? current = this;
        var names = path.Names;
        int start = 0;
        if (path.IsAbsolute())
        {
            var tree = TreeRef ?? SceneTree.Current;
            if (tree == null || names.Count == 0) return null;
            if (names[0] != tree.Root.Name.ToString()) return null;
            current = tree.Root;
            start = 1;
        }
        for (int i = start; i < names.Count && current != null; i++)
        {
            string n = names[i];
            if (n == ".") continue;
            if (n == "..") { current = current._parent; continue; }
            if (n.StartsWith('%'))
            {
                current = current.FindUnique(n[1..]);
                continue;
            }
            current = current._children.FirstOrDefault(c => c._name.ToString() == n);
        }
        return current;
    }

    private Node? FindUnique(string name)
    {
        var scope = _owner ?? this;
        Node? Search(Node n)
        {
            foreach (var c in n._children)
            {
                if (c._uniqueNameInOwner && c._owner == scope && c._name.ToString() == name) return c;
                var hit = Search(c);
                if (hit != null) return hit;
            }
            return null;
        }
        return Search(scope);
    }

    public bool HasNode(NodePath path) => Resolve(path) != null;

    public Node GetNode(NodePath path)
    {
        var n = Resolve(path);
        if (n == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{(TreeRef != null ? GetPath() : Name)}\").");
        return n!;
    }

    public Node? GetNodeOrNull(NodePath path) => Resolve(path);

    public T GetNode<T>(NodePath path) where T : class
    {
        var n = GetNode(path);
        if (n == null) return null!;
        return n as T ?? throw new InvalidCastException($"Unable to cast object of type '{n.GetType()}' to type '{typeof(T)}'.");
    }

    public T? GetNodeOrNull<T>(NodePath path) where T : class => Resolve(path) as T;

    internal static bool Match(string text, string pattern)
    {
        bool M(int ti, int pi)
        {
            while (pi < pattern.Length)
            {
                char p = pattern[pi];
                if (p == '*')
                {
                    for (int k = ti; k <= text.Length; k++) if (M(k, pi + 1)) return true;
                    return false;
                }
                if (ti >= text.Length) return false;
                if (p != '?' && p != text[ti]) return false;
                ti++; pi++;
            }
            return ti == text.Length;
        }
        return M(0, 0);
    }

    public Node? FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        foreach (var c in _children)
            if ((!owned || c._owner != null) && Match(c._name, pattern)) return c;
        if (!recursive) return null;
        foreach (var c in _children)
        {
            var hit = c.FindChild(pattern, true, owned);
            if (hit != null) return hit;
        }
        return null;
    }

    public Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var result = new Collections.Array<Node>();
        void Walk(Node n)
        {
            foreach (var c in n._children)
            {
                if ((!owned || c._owner != null) && Match(c._name, pattern)
                    && (type.Length == 0 || c.IsClass(type) || TypeIs(c.GetType(), type)))
                    result.Add(c);
                if (recursive) Walk(c);
            }
        }
        Walk(this);
        return result;
    }

    private static bool TypeIs(Type t, string name)
    {
        for (; t != null && t != typeof(object); t = t.BaseType!) if (t.Name == name) return true;
        return false;
    }

    public Node? FindParent(string pattern)
    {
        for (var p = _parent; p != null; p = p._parent) if (Match(p._name, pattern)) return p;
        return null;
    }

    // ------------------------------------------------------------------ tree membership

    public bool IsInsideTree() => TreeRef != null;
    public SceneTree GetTree()
    {
        if (TreeRef == null) GD.PushError("GetTree: the node is not inside a SceneTree.");
        return TreeRef!;
    }

    public Viewport GetViewport()
    {
        if (TreeRef == null) return null!;
        for (Node? p = this; p != null; p = p._parent) if (p is Viewport v) return v;
        return null!;
    }

    public Window GetWindow()
    {
        if (TreeRef == null) return null!;
        for (Node? p = this; p != null; p = p._parent) if (p is Window w) return w;
        return null!;
    }

    /// <summary>
    /// This stub returns the same window as GetWindow. Godot returns the last exclusive child
    /// window shown from this node's window, if there is one.
    /// </summary>
    public Window GetLastExclusiveWindow() => GetWindow();

    public bool IsNodeReady() => _readyNotified && !_readyFirst;
    public void RequestReady() => _readyFirst = true;

    private void NotifyGuarded(int what) => Guard(() => NotificationCore(what));

    internal void PropagateEnterTree(SceneTree tree)
    {
        TreeRef = tree;
        if (_groups != null) foreach (var g in _groups) tree.GroupAdded(g);
        NotifyGuarded((int)NotificationEnterTree);
        Guard(_EnterTree);
        Emit(SignalName.TreeEntered);
        tree.NodeEntered(this);
        _parent?.Emit(SignalName.ChildEnteredTree, this);
        foreach (var c in _children.ToArray())
            if (c._parent == this && TreeRef != null) c.PropagateEnterTree(tree);
    }

    internal void PropagateReady()
    {
        _readyNotified = true;
        foreach (var c in _children.ToArray())
            if (c._parent == this && c.TreeRef != null) c.PropagateReady();
        if (TreeRef == null) return;
        NotifyGuarded((int)NotificationPostEnterTree);
        if (_readyFirst)
        {
            _readyFirst = false;
            EnableOverriddenCallbacks();
            Guard(_Ready);
            Guard(() => NotificationCore((int)NotificationReady));
            Emit(SignalName.Ready);
        }
    }

    private void EnableOverriddenCallbacks()
    {
        if (Overrides(nameof(_Process))) _processing = true;
        if (Overrides(nameof(_PhysicsProcess))) _physicsProcessing = true;
        if (Overrides(nameof(_Input))) _processingInput = true;
        if (Overrides(nameof(_UnhandledInput))) _processingUnhandledInput = true;
        if (Overrides(nameof(_UnhandledKeyInput))) _processingUnhandledKeyInput = true;
        if (Overrides(nameof(_ShortcutInput))) _processingShortcutInput = true;
    }

    internal void PropagateExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count && _children[i].TreeRef != null) _children[i].PropagateExitTree();
        Guard(_ExitTree);
        Emit(SignalName.TreeExiting);
        NotifyGuarded((int)NotificationExitTree);
        var tree = TreeRef;
        _parent?.Emit(SignalName.ChildExitingTree, this);
        if (tree != null)
        {
            tree.NodeExited(this);
            if (_groups != null) foreach (var g in _groups) tree.GroupRemoved(g);
        }
        TreeRef = null;
    }

    private void PropagateAfterExitTree()
    {
        foreach (var c in _children.ToArray()) c.PropagateAfterExitTree();
        Emit(SignalName.TreeExited);
    }

    // ------------------------------------------------------------------ groups

    public void AddToGroup(StringName group, bool persistent = false)
    {
        _groups ??= new HashSet<string>();
        if (_groups.Add(group) && TreeRef != null) TreeRef.GroupAdded(group);
    }

    public void RemoveFromGroup(StringName group)
    {
        if (_groups != null && _groups.Remove(group) && TreeRef != null) TreeRef.GroupRemoved(group);
    }

    public bool IsInGroup(StringName group) => _groups != null && _groups.Contains(group);

    public Collections.Array<StringName> GetGroups() => new((_groups ?? new HashSet<string>()).Select(g => new StringName(g)));

    // ------------------------------------------------------------------ processing

    public void SetProcess(bool enable) => _processing = enable;
    public bool IsProcessing() => _processing;
    public void SetPhysicsProcess(bool enable) => _physicsProcessing = enable;
    public bool IsPhysicsProcessing() => _physicsProcessing;
    public void SetProcessInput(bool enable) => _processingInput = enable;
    public bool IsProcessingInput() => _processingInput;
    public void SetProcessUnhandledInput(bool enable) => _processingUnhandledInput = enable;
    public bool IsProcessingUnhandledInput() => _processingUnhandledInput;
    public void SetProcessUnhandledKeyInput(bool enable) => _processingUnhandledKeyInput = enable;
    public bool IsProcessingUnhandledKeyInput() => _processingUnhandledKeyInput;
    public void SetProcessShortcutInput(bool enable) => _processingShortcutInput = enable;
    public bool IsProcessingShortcutInput() => _processingShortcutInput;
    public void SetProcessInternal(bool enable) => _processingInternal = enable;
    public bool IsProcessingInternal() => _processingInternal;
    /// <summary>
    /// Internal physics processing does nothing in this stub: the setter discards its argument and
    /// the getter always reports false. In Godot they turn on and report internal physics-process
    /// notifications.
    /// </summary>
    public void SetPhysicsProcessInternal(bool enable) { }
    public bool IsPhysicsProcessingInternal() => false;

    public ProcessModeEnum ProcessMode
    {
        get => _processMode;
        set
        {
            if (_processMode == value) return;
            bool before = TreeRef != null && CanProcess();
            _processMode = value;
            if (TreeRef != null && before != CanProcess())
                PropagateNotification((int)(before ? NotificationDisabled : NotificationEnabled));
        }
    }

    public void SetProcessMode(ProcessModeEnum mode) => ProcessMode = mode;
    public ProcessModeEnum GetProcessMode() => _processMode;

    public int ProcessPriority { get => _processPriority; set => _processPriority = value; }
    public void SetProcessPriority(int priority) => _processPriority = priority;
    public int GetProcessPriority() => _processPriority;
    public int ProcessPhysicsPriority { get; set; }
    public ProcessThreadGroupEnum ProcessThreadGroup { get; set; }
    public AutoTranslateModeEnum AutoTranslateMode { get; set; }
    public PhysicsInterpolationModeEnum PhysicsInterpolationMode { get; set; }

    internal ProcessModeEnum EffectiveProcessMode()
    {
        for (Node? n = this; n != null; n = n._parent)
            if (n._processMode != ProcessModeEnum.Inherit) return n._processMode;
        return ProcessModeEnum.Pausable;
    }

    public bool CanProcess()
    {
        if (TreeRef == null) return false;
        bool paused = TreeRef.Paused;
        return EffectiveProcessMode() switch
        {
            ProcessModeEnum.Disabled => false,
            ProcessModeEnum.Always => true,
            ProcessModeEnum.WhenPaused => paused,
            _ => !paused,
        };
    }

    public double GetProcessDeltaTime() => TreeRef?.LastDelta ?? 0;
    /// <summary>
    /// This stub returns the same frame delta as GetProcessDeltaTime. In Godot this gives the
    /// physics tick's delta, which usually differs from the process frame's delta.
    /// </summary>
    public double GetPhysicsProcessDeltaTime() => TreeRef?.LastDelta ?? 0;

    internal bool WantsProcess => _processing;
    internal bool WantsPhysicsProcess => _physicsProcessing;
    internal bool WantsInternalProcess => _processingInternal;
    internal bool WantsInput => _processingInput;
    internal bool WantsUnhandledInput => _processingUnhandledInput;
    internal bool WantsUnhandledKeyInput => _processingUnhandledKeyInput;
    internal bool WantsShortcutInput => _processingShortcutInput;

    /// <summary>One frame's process step of this node (the engine part first, then the game's <c>_Process</c>).</summary>
    internal void DoProcess(double delta)
    {
        if (_processingInternal) Guard(() => InternalProcess(delta));
        if (_processing && !IsFreed)
        {
            Guard(() => _Process(delta));
            Guard(() => _Notification((int)NotificationProcess));
        }
    }

    internal void DoPhysicsProcess(double delta)
    {
        if (_physicsProcessing)
        {
            Guard(() => _PhysicsProcess(delta));
            Guard(() => _Notification((int)NotificationPhysicsProcess));
        }
    }

    /// <summary>The engine's own per-frame work of a node (timers count down here).</summary>
    internal virtual void InternalProcess(double delta) { }

    public void PropagateNotification(int what)
    {
        NotifyGuarded(what);
        foreach (var c in _children.ToArray()) c.PropagateNotification(what);
    }

    public void PropagateCall(StringName method, Collections.Array? args = null, bool parentFirst = false)
    {
        var a = args?.ToArray() ?? System.Array.Empty<Variant>();
        if (parentFirst && HasMethod(method)) Call(method, a);
        foreach (var c in _children.ToArray()) c.PropagateCall(method, args, parentFirst);
        if (!parentFirst && HasMethod(method)) Call(method, a);
    }

    // ------------------------------------------------------------------ tweens, freeing, duplicating

    public Tween CreateTween()
    {
        var tree = TreeRef ?? SceneTree.Current;
        if (tree == null) throw new InvalidOperationException("CreateTween: no SceneTree.");
        var t = tree.CreateTween();
        t.BindNode(this);
        return t;
    }

    public void QueueFree()
    {
        if (IsFreed || QueuedForDeletion) return;
        QueuedForDeletion = true;
        SceneTree.QueueDelete(this);
    }

    internal override void BeforeFree()
    {
        _parent?.RemoveChild(this);
        for (int i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count) _children[i].Free();
    }

    /// <summary>
    /// Of the duplicate flags, only Groups is read here; Signals and Scripts have no effect, so
    /// signal connections are never copied. In Godot those flags control copying connections and
    /// scripts.
    /// </summary>
    public Node Duplicate(int flags = 15)
    {
        var copy = (Node)Activator.CreateInstance(GetType())!;
        copy._name = _name;
        CopyPropertiesTo(copy);
        if ((flags & (int)DuplicateFlags.Groups) != 0 && _groups != null) foreach (var g in _groups) copy.AddToGroup(g);
        foreach (var c in _children.Where(c => c._internal == InternalMode.Disabled))
            copy.AddChild(c.Duplicate(flags));
        return copy;
    }

    /// <summary>Copies the engine-declared and exported properties (what Godot stores in a scene).</summary>
    private void CopyPropertiesTo(Node copy)
    {
        for (var t = GetType(); t != null && t != typeof(GodotObject); t = t.BaseType!)
        {
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0 || p.Name == nameof(Name) || p.Name == nameof(Owner)) continue;
                bool engine = t.Assembly == typeof(Node).Assembly;
                if (!engine && !p.IsDefined(typeof(ExportAttribute))) continue;
                try { p.SetValue(copy, p.GetValue(this)); } catch { }
            }
        }
    }

    public void ReplaceBy(Node node, bool keepGroups = false)
    {
        Emit(SignalName.ReplacingBy, node);
        var parent = _parent;
        int index = GetIndex(true);
        if (keepGroups && _groups != null) foreach (var g in _groups) node.AddToGroup(g);
        var kids = _children.ToList();
        foreach (var c in kids) { RemoveChild(c); node.AddChild(c); }
        if (parent != null)
        {
            parent.RemoveChild(this);
            parent.AddChild(node);
            parent.MoveChild(node, index);
        }
    }

    // ------------------------------------------------------------------ debugging

    public string GetTreeString()
    {
        var sb = new StringBuilder();
        void Walk(Node n, string prefix)
        {
            foreach (var c in n._children)
            {
                string p = prefix.Length == 0 ? c._name : prefix + "/" + c._name;
                sb.Append(p).Append('\n');
                Walk(c, p);
            }
        }
        sb.Append(".\n");
        Walk(this, "");
        return sb.ToString();
    }

    public void PrintTree() => GD.Print(GetTreeString());
    /// <summary>
    /// This stub returns the plain path list from GetTreeString. Godot's pretty form draws the
    /// hierarchy with tree-branch characters, and PrintTreePretty below prints that form.
    /// </summary>
    public string GetTreeStringPretty() => GetTreeString();
    public void PrintTreePretty() => GD.Print(GetTreeString());

    /// <summary>
    /// The body is empty, so nothing is printed. Godot prints the nodes that are outside any tree
    /// and have no parent.
    /// </summary>
    public static void PrintOrphanNodes() { }

    /// <summary>
    /// Atr returns the message untranslated in this stub. Godot runs it through the translation
    /// server when auto-translation is on. AtrN picks its form by the English rule that n equal to
    /// 1 is singular, whereas Godot uses the current locale's plural rules.
    /// </summary>
    public string Atr(string message, StringName? context = null) => message;
    public string AtrN(string message, StringName pluralMessage, int n, StringName? context = null) => n == 1 ? message : pluralMessage;
    /// <summary>
    /// The body is empty. Godot uses this call to refresh the configuration warnings shown in the
    /// editor.
    /// </summary>
    public void UpdateConfigurationWarnings() { }

    public Variant CallDeferredThreadGroup(StringName method, params Variant[] args) => CallDeferred(method, args);
    public void SetDeferredThreadGroup(StringName property, Variant value) => SetDeferred(property, value);
    /// <summary>
    /// In this stub the call is always deferred. Godot's thread-safe call goes through at once when
    /// made from a thread allowed to call the method, and is deferred only otherwise. SetThreadSafe
    /// and NotifyThreadSafe likewise always defer here.
    /// </summary>
    public Variant CallThreadSafe(StringName method, params Variant[] args) => CallDeferred(method, args);
    public void SetThreadSafe(StringName property, Variant value) => SetDeferred(property, value);
    public void NotifyThreadSafe(int what) => MessageQueue.Push(this, () => Notification(what));
    public void NotifyDeferredThreadGroup(int what) => NotifyThreadSafe(what);

    public override string ToString() => $"{_name}:<{GetClass()}#{GetInstanceId()}>";
}
