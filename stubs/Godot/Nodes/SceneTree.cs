// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: MainLoop and SceneTree
// (the root window, one frame's steps in Godot's order, scene changes, groups, timers, tweens, quitting).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Godot;

public partial class MainLoop : GodotObject
{
    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName OnRequestPermissionsResult = "on_request_permissions_result";
    }
    public new class MethodName : GodotObject.MethodName { }
    public new class PropertyName : GodotObject.PropertyName { }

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

    public delegate void OnRequestPermissionsResultEventHandler(string permission, bool granted);

    public event OnRequestPermissionsResultEventHandler OnRequestPermissionsResult
    {
        add => AddSignalHandler(SignalName.OnRequestPermissionsResult, value);
        remove => RemoveSignalHandler(SignalName.OnRequestPermissionsResult, value);
    }

    public virtual void _Initialize() { }
    public virtual bool _Process(double delta) => false;
    public virtual bool _PhysicsProcess(double delta) => false;
    public virtual void _Finalize() { }
}

public partial class SceneTree : MainLoop
{
    public new class SignalName : MainLoop.SignalName
    {
        public static readonly StringName TreeChanged = "tree_changed";
        public static readonly StringName SceneChanged = "scene_changed";
        public static readonly StringName TreeProcessModeChanged = "tree_process_mode_changed";
        public static readonly StringName NodeAdded = "node_added";
        public static readonly StringName NodeRemoved = "node_removed";
        public static readonly StringName NodeRenamed = "node_renamed";
        public static readonly StringName NodeConfigurationWarningChanged = "node_configuration_warning_changed";
        public static readonly StringName ProcessFrame = "process_frame";
        public static readonly StringName PhysicsFrame = "physics_frame";
    }
    public new class MethodName : MainLoop.MethodName
    {
        public static readonly StringName Quit = "quit";
        public static readonly StringName ChangeSceneToFile = "change_scene_to_file";
        public static readonly StringName ChangeSceneToPacked = "change_scene_to_packed";
        public static readonly StringName ReloadCurrentScene = "reload_current_scene";
        public static readonly StringName CallGroup = "call_group";
    }
    public new class PropertyName : MainLoop.PropertyName
    {
        public static readonly StringName Paused = "paused";
        public static readonly StringName CurrentScene = "current_scene";
        public static readonly StringName Root = "root";
    }

    public enum GroupCallFlags : long { Default = 0, Reverse = 1, Deferred = 2, Unique = 4 }

    public delegate void NodeAddedEventHandler(Node node);
    public delegate void NodeRemovedEventHandler(Node node);
    public delegate void NodeRenamedEventHandler(Node node);
    public delegate void NodeConfigurationWarningChangedEventHandler(Node node);

    public event Action TreeChanged { add => AddSignalHandler(SignalName.TreeChanged, value); remove => RemoveSignalHandler(SignalName.TreeChanged, value); }
    public event Action SceneChanged { add => AddSignalHandler(SignalName.SceneChanged, value); remove => RemoveSignalHandler(SignalName.SceneChanged, value); }
    public event Action TreeProcessModeChanged { add => AddSignalHandler(SignalName.TreeProcessModeChanged, value); remove => RemoveSignalHandler(SignalName.TreeProcessModeChanged, value); }
    public event NodeAddedEventHandler NodeAdded { add => AddSignalHandler(SignalName.NodeAdded, value); remove => RemoveSignalHandler(SignalName.NodeAdded, value); }
    public event NodeRemovedEventHandler NodeRemoved { add => AddSignalHandler(SignalName.NodeRemoved, value); remove => RemoveSignalHandler(SignalName.NodeRemoved, value); }
    public event NodeRenamedEventHandler NodeRenamed { add => AddSignalHandler(SignalName.NodeRenamed, value); remove => RemoveSignalHandler(SignalName.NodeRenamed, value); }
    public event Action ProcessFrame { add => AddSignalHandler(SignalName.ProcessFrame, value); remove => RemoveSignalHandler(SignalName.ProcessFrame, value); }
    public event Action PhysicsFrame { add => AddSignalHandler(SignalName.PhysicsFrame, value); remove => RemoveSignalHandler(SignalName.PhysicsFrame, value); }

    private static readonly object DeleteLock = new();
    private static readonly List<Node> DeleteQueue = new();

    /// <summary>The tree made last: what Engine.GetMainLoop() returns.</summary>
    internal static SceneTree? Current { get; private set; }

    private readonly GodotSynchronizationContext _syncContext = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Tween> _tweens = new();
    private readonly HashSet<CanvasItem> _redraw = new();
    private readonly Dictionary<string, int> _groupCounts = new();
    private Node? _pendingScene;
    private bool _sceneChangePending;
    private Node? _currentScene;
    private bool _paused;
    private int _nodeCount;

    /// <summary>Makes the tree with its root window, sized from project.godot, and registers it as the main loop.</summary>
    public SceneTree()
    {
        Current = this;
        SynchronizationContext.SetSynchronizationContext(_syncContext);
        // When project.godot lacks the window size, this stub falls back to 720 by 1280, unlike
        // Godot, whose defaults are 1152 by 648.
        int w = (int)ProjectSettings.GetSetting("display/window/size/viewport_width", 720).AsInt64();
        int h = (int)ProjectSettings.GetSetting("display/window/size/viewport_height", 1280).AsInt64();
        Root = new Window { Name = "root" };
        Root.SetSizeQuiet(new Vector2I(w, h));
        Root.PropagateEnterTree(this);
        Root.PropagateReady();
        _Initialize();
    }

    public Window Root { get; }

    public Node? CurrentScene
    {
        get => _currentScene is { } s && IsInstanceValid(s) ? s : null;
        set => _currentScene = value;
    }

    public bool Paused
    {
        get => _paused;
        set
        {
            if (_paused == value) return;
            _paused = value;
            Root.PropagateNotification((int)(value ? Node.NotificationPaused : Node.NotificationUnpaused));
        }
    }

    public bool AutoAcceptQuit { get; set; } = true;
    public bool QuitOnGoBack { get; set; } = true;
    public bool DebugCollisionsHint { get; set; }
    public bool DebugNavigationHint { get; set; }
    public bool DebugPathsHint { get; set; }
    public bool PhysicsInterpolation { get; set; }
    public bool MultiplayerPoller { get; set; } = true;

    /// <summary>Set by <see cref="Quit"/>: the exit code the program ends with.</summary>
    public int? ExitCode { get; private set; }

    internal double LastDelta { get; private set; }
    internal long Frames { get; private set; }

    /// <summary>
    /// This only records the exit code, and stepping goes on until the caller stops. Godot instead
    /// ends the main loop after the current frame.
    /// </summary>
    public void Quit(int exitCode = 0) => ExitCode = exitCode;

    /// <summary>What the engine does once the main loop has ended after <see cref="Quit"/> (SceneTree::finalize): the
    /// delete queue is flushed, then the root leaves the tree and is freed with every node under it, so each node gets
    /// its _ExitTree and is no longer a valid instance. Only once.</summary>
    public void Finish()
    {
        if (!IsInstanceValid(Root)) return;
        FlushDeleteQueue();
        Root.PropagateExitTree();
        Root.Free();
    }

    public int GetFrame() => (int)Frames;
    public int GetNodeCount() => _nodeCount;

    // ------------------------------------------------------------------ one frame

    /// <summary>One frame of <paramref name="delta"/> seconds, in Godot's order as near as plain code allows.</summary>
    public void Step(double delta)
    {
        if (SynchronizationContext.Current != _syncContext) SynchronizationContext.SetSynchronizationContext(_syncContext);
        LastDelta = delta;
        Frames++;
        Time.BeginFrame(delta);
        Input.BeginFrame();

        // physics step
        Emit(SignalName.PhysicsFrame);
        MessageQueue.Flush();
        // Physics runs once per step with the frame's delta. Godot instead runs as many fixed-rate
        // physics ticks as the elapsed time calls for, each with the fixed physics delta.
        foreach (var n in ProcessOrder(physics: true))
            if (IsInstanceValid(n) && n.IsInsideTree() && n.CanProcess()) n.DoPhysicsProcess(delta);
        MessageQueue.Flush();
        Guard(() => _PhysicsProcess(delta));

        // idle step
        Emit(SignalName.ProcessFrame);
        MessageQueue.Flush();
        _syncContext.ExecutePendingContinuations();
        foreach (var n in ProcessOrder(physics: false))
            if (IsInstanceValid(n) && n.IsInsideTree() && n.CanProcess()) n.DoProcess(delta);
        MessageQueue.Flush();
        Guard(() => _Process(delta));

        ProcessTimers(delta);
        ProcessTweens(delta);
        MessageQueue.Flush();

        FlushDeleteQueue();
        Root.UpdateLayout();
        MessageQueue.Flush();
        Redraw();

        if (_sceneChangePending) FlushSceneChange();
        FlushDeleteQueue();
        MessageQueue.Flush();
        _syncContext.ExecutePendingContinuations();
    }

    private static void Guard(Action a) => Node.Guard(a);

    private List<Node> ProcessOrder(bool physics)
    {
        var list = new List<Node>();
        void Walk(Node n)
        {
            if (physics ? n.WantsPhysicsProcess : (n.WantsProcess || n.WantsInternalProcess)) list.Add(n);
            foreach (var c in n.ChildList) Walk(c);
        }
        Walk(Root);
        // Both passes sort by ProcessPriority, with ties kept in tree order. Godot sorts the
        // physics pass by its separate physics priority instead.
        return list.Select((n, i) => (n, i)).OrderBy(p => p.n.ProcessPriority).ThenBy(p => p.i).Select(p => p.n).ToList();
    }

    /// <summary>Every node of the tree, depth first in child order.</summary>
    internal List<Node> AllNodes()
    {
        var list = new List<Node>();
        void Walk(Node n) { list.Add(n); foreach (var c in n.ChildList) Walk(c); }
        Walk(Root);
        return list;
    }

    private void ProcessTimers(double delta)
    {
        foreach (var t in _timers.ToArray())
        {
            if (!t.ProcessAlways && _paused) continue;
            // ProcessInPhysics is ignored, so every timer advances in the idle step. Godot
            // advances such timers during physics frames.
            if (t.Advance(delta * (t.IgnoreTimeScale ? 1 : Engine.TimeScale)))
            {
                _timers.Remove(t);
                t.Fire();
            }
        }
    }

    private void ProcessTweens(double delta)
    {
        foreach (var t in _tweens.ToArray())
        {
            if (!t.IsValid()) { _tweens.Remove(t); continue; }
            if (!t.CanStep(_paused)) continue;
            bool alive;
            try { alive = t.Step(delta); }
            catch (Exception e)
            {
                GD.ReportException(e);
                t.Kill();
                alive = false;
            }
            if (!alive) _tweens.Remove(t);
        }
    }

    internal void QueueRedraw(CanvasItem item) => _redraw.Add(item);

    private void Redraw()
    {
        if (_redraw.Count == 0) return;
        var items = _redraw.ToArray();
        _redraw.Clear();
        foreach (var item in items)
            if (IsInstanceValid(item) && item.IsInsideTree() && item.IsVisibleInTree()) item.DoDraw();
    }

    internal static void QueueDelete(Node node)
    {
        lock (DeleteLock) DeleteQueue.Add(node);
    }

    private static void FlushDeleteQueue()
    {
        while (true)
        {
            Node[] batch;
            lock (DeleteLock)
            {
                if (DeleteQueue.Count == 0) return;
                batch = DeleteQueue.ToArray();
                DeleteQueue.Clear();
            }
            foreach (var n in batch)
                if (IsInstanceValid(n) && n.IsQueuedForDeletion()) n.Free();
        }
    }

    internal void NodeEntered(Node node)
    {
        _nodeCount++;
        Emit(SignalName.NodeAdded, node);
        Emit(SignalName.TreeChanged);
    }

    internal void NodeExited(Node node)
    {
        _nodeCount--;
        Root.NodeLeaving(node);
        _redraw.Remove(node as CanvasItem ?? null!);
        Emit(SignalName.NodeRemoved, node);
        Emit(SignalName.TreeChanged);
    }

    // ------------------------------------------------------------------ scenes

    public Error ChangeSceneToFile(string path)
    {
        var packed = ResourceLoader.Load<PackedScene>(path);
        if (packed == null) { GD.PushError($"ChangeSceneToFile: can't load '{path}'."); return Error.CantOpen; }
        return ChangeSceneToPacked(packed);
    }

    public Error ChangeSceneToPacked(PackedScene packedScene)
    {
        if (packedScene == null) return Error.InvalidParameter;
        Node node;
        try { node = packedScene.Instantiate(); }
        catch (Exception e) { GD.PushError($"ChangeSceneToPacked: {e.Message}"); return Error.CantCreate; }
        return ChangeSceneToNode(node);
    }

    public Error ChangeSceneToNode(Node node)
    {
        if (_pendingScene != null && _pendingScene != node && IsInstanceValid(_pendingScene)) _pendingScene.Free();
        _pendingScene = node;
        _sceneChangePending = true;
        return Error.Ok;
    }

    public Error ReloadCurrentScene()
    {
        var current = CurrentScene;
        if (current == null) return Error.Unconfigured;
        if (string.IsNullOrEmpty(current.SceneFilePath)) return Error.CantOpen;
        return ChangeSceneToFile(current.SceneFilePath);
    }

    public void UnloadCurrentScene()
    {
        var current = CurrentScene;
        if (current == null) return;
        current.Free();
        _currentScene = null;
    }

    private void FlushSceneChange()
    {
        _sceneChangePending = false;
        var next = _pendingScene;
        _pendingScene = null;
        var old = CurrentScene;
        if (old != null) old.Free();
        _currentScene = null;
        if (next == null || !IsInstanceValid(next)) return;
        // Current before it enters, so its own _Ready already finds itself the current scene.
        _currentScene = next;
        Root.AddChild(next);
        Emit(SignalName.SceneChanged);
    }

    // ------------------------------------------------------------------ timers, tweens

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways, ProcessInPhysics = processInPhysics, IgnoreTimeScale = ignoreTimeScale };
        _timers.Add(t);
        return t;
    }

    public Tween CreateTween()
    {
        var t = new Tween();
        _tweens.Add(t);
        return t;
    }

    public Collections.Array<Tween> GetProcessedTweens() => new(_tweens.Where(t => t.IsValid()));

    // ------------------------------------------------------------------ groups

    internal void GroupAdded(string group) => _groupCounts[group] = _groupCounts.GetValueOrDefault(group) + 1;
    internal void GroupRemoved(string group)
    {
        int n = _groupCounts.GetValueOrDefault(group) - 1;
        if (n <= 0) _groupCounts.Remove(group); else _groupCounts[group] = n;
    }

    public bool HasGroup(StringName name) => _groupCounts.ContainsKey(name);

    public Collections.Array<Node> GetNodesInGroup(StringName group) => new(AllNodes().Where(n => n.IsInGroup(group)));
    public Node? GetFirstNodeInGroup(StringName group) => AllNodes().FirstOrDefault(n => n.IsInGroup(group));
    public int GetNodeCountInGroup(StringName group) => AllNodes().Count(n => n.IsInGroup(group));

    public void CallGroup(StringName group, StringName method, params Variant[] args) => CallGroupFlags(0, group, method, args);

    public void CallGroupFlags(long flags, StringName group, StringName method, params Variant[] args)
    {
        var nodes = AllNodes().Where(n => n.IsInGroup(group)).ToList();
        // The Unique flag is ignored here. In Godot it keeps a deferred group call from being
        // queued twice for the same group and method.
        if ((flags & (long)GroupCallFlags.Reverse) != 0) nodes.Reverse();
        foreach (var n in nodes)
        {
            if ((flags & (long)GroupCallFlags.Deferred) != 0) n.CallDeferred(method, args);
            else if (n.HasMethod(method)) n.Call(method, args);
        }
    }

    public void NotifyGroup(StringName group, int notification)
    {
        foreach (var n in AllNodes().Where(n => n.IsInGroup(group))) n.Notification(notification);
    }

    public void SetGroup(StringName group, string property, Variant value)
    {
        foreach (var n in AllNodes().Where(n => n.IsInGroup(group))) n.Set(property, value);
    }

    public void QueueDelete(GodotObject obj)
    {
        if (obj is Node n) n.QueueFree();
        else MessageQueue.Push(null, obj.Free);
    }
}

/// <summary>Runs the continuations of awaited tasks on the main thread during the frame, as Godot does.</summary>
public sealed class GodotSynchronizationContext : SynchronizationContext, IDisposable
{
    private readonly Queue<(SendOrPostCallback Callback, object? State)> _queue = new();
    private readonly object _lock = new();

    public override void Send(SendOrPostCallback d, object? state) => d(state);

    public override void Post(SendOrPostCallback d, object? state)
    {
        lock (_lock) _queue.Enqueue((d, state));
    }

    public void ExecutePendingContinuations()
    {
        int count;
        lock (_lock) count = _queue.Count;
        // Only the continuations already queued when the call starts run now, and ones posted
        // while they run wait for the next call. GodotSharp's own context keeps taking until its
        // queue is empty.
        for (int i = 0; i < count; i++)
        {
            (SendOrPostCallback Callback, object? State) item;
            lock (_lock)
            {
                if (_queue.Count == 0) return;
                item = _queue.Dequeue();
            }
            try { item.Callback(item.State); }
            catch (Exception e) { GD.ReportException(e); }
        }
    }

    public void Dispose() { }
}
