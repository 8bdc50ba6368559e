// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Node2D, CanvasLayer,
// World2D.
using System;
using System.Linq;

namespace Godot;

public partial class Node2D : CanvasItem
{
    public new class SignalName : CanvasItem.SignalName { }
    public new class MethodName : CanvasItem.MethodName { }
    public new class PropertyName : CanvasItem.PropertyName
    {
        public static readonly StringName Position = "position";
        public static readonly StringName Rotation = "rotation";
        public static readonly StringName Scale = "scale";
        public static readonly StringName GlobalPosition = "global_position";
    }

    public Vector2 Position { get; set; }
    public float Rotation { get; set; }
    public float RotationDegrees { get => Mathf.RadToDeg(Rotation); set => Rotation = Mathf.DegToRad(value); }
    public Vector2 Scale { get; set; } = Vector2.One;
    public float Skew { get; set; }

    public Transform2D Transform
    {
        get => new(Rotation, Scale, Skew, Position);
        set { Position = value.Origin; Rotation = value.Rotation; Scale = value.Scale; Skew = value.Skew; }
    }

    public override Transform2D GetTransform() => Transform;

    public Vector2 GlobalPosition
    {
        get => GetGlobalTransform().Origin;
        set => Position = ParentGlobal().AffineInverse() * value;
    }

    public float GlobalRotation
    {
        get => GetGlobalTransform().Rotation;
        set => Rotation = value - ParentGlobal().Rotation;
    }

    public Vector2 GlobalScale => GetGlobalTransform().Scale;

    public Transform2D GlobalTransform
    {
        get => GetGlobalTransform();
        set => Transform = ParentGlobal().AffineInverse() * value;
    }

    private Transform2D ParentGlobal() => !TopLevel && GetParent() is CanvasItem ci ? ci.GetGlobalTransform() : Transform2D.Identity;

    public Vector2 ToLocal(Vector2 globalPoint) => GetGlobalTransform().AffineInverse() * globalPoint;
    public Vector2 ToGlobal(Vector2 localPoint) => GetGlobalTransform() * localPoint;

    public void Rotate(float radians) => Rotation += radians;
    public void Translate(Vector2 offset) => Position += offset;
    public void GlobalTranslate(Vector2 offset) => GlobalPosition += offset;
    public void ApplyScale(Vector2 ratio) => Scale *= ratio;
    public void LookAt(Vector2 point) => Rotation += (point - GlobalPosition).Angle() - GlobalRotation;
    public float GetAngleTo(Vector2 point) => (ToLocal(point) * Scale).Angle();
    /// <summary>
    /// The parent argument is ignored and only this node's own local transform is returned. Godot
    /// instead multiplies the transforms up to the given ancestor.
    /// </summary>
    public Transform2D GetRelativeTransformToParent(Node parent) => GetTransform();
    /// <summary>
    /// The scaled argument is ignored and the axis is always normalized, as in MoveLocalY. Godot
    /// moves by the unnormalized axis when scaled is true.
    /// </summary>
    public void MoveLocalX(float delta, bool scaled = false) => Position += Transform.X.Normalized() * delta;
    public void MoveLocalY(float delta, bool scaled = false) => Position += Transform.Y.Normalized() * delta;

    internal override Vector2? ReparentKeep() => GlobalPosition;
    internal override void ReparentRestore(Vector2 global) => GlobalPosition = global;
}

/// <summary>A layer that draws its children apart from the rest, over or under by <see cref="Layer"/>.</summary>
public partial class CanvasLayer : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName VisibilityChanged = "visibility_changed";
    }
    public new class MethodName : Node.MethodName { }
    public new class PropertyName : Node.PropertyName
    {
        public static readonly StringName Layer = "layer";
        public static readonly StringName Visible = "visible";
        public static readonly StringName Offset = "offset";
    }

    public event Action VisibilityChanged { add => AddSignalHandler(SignalName.VisibilityChanged, value); remove => RemoveSignalHandler(SignalName.VisibilityChanged, value); }

    private bool _visible = true;

    public int Layer { get; set; } = 1;
    public Vector2 Offset { get; set; }
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public bool FollowViewportEnabled { get; set; }
    public float FollowViewportScale { get; set; } = 1;
    public Node? CustomViewport { get; set; }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            Emit(SignalName.VisibilityChanged);
            foreach (var c in ChildList.ToArray())
                if (c is CanvasItem ci && ci.Visible) Guard(() => ci.Notification((int)CanvasItem.NotificationVisibilityChanged));
        }
    }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    public Transform2D Transform
    {
        get => new(Rotation, Scale, 0, Offset);
        set { Offset = value.Origin; Rotation = value.Rotation; Scale = value.Scale; }
    }

    public Transform2D GetFinalTransform() => Transform;
    /// <summary>
    /// This returns an empty Rid, unlike Godot, which gives the layer's own canvas on the rendering
    /// server.
    /// </summary>
    public Rid GetCanvas() => default;
}

/// <summary>The 2D world of a viewport (plain: one shared value).</summary>
public partial class World2D : Resource
{
    internal static readonly World2D Shared = new();
    /// <summary>
    /// Canvas and Space give an empty Rid here, unlike Godot, which gives the world's server
    /// resources.
    /// </summary>
    public Rid Canvas => default;
    public Rid Space => default;
}
