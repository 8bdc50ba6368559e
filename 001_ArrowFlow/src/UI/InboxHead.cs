using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The head of the inbox drawer. It takes no input and leaves its drawing to
/// <see cref="InboxDrawer"/>, redrawing whenever the palette changes - the same
/// split as <see cref="InboxList"/>.
/// </summary>
internal sealed partial class InboxHead : Control
{
	private readonly InboxDrawer _drawer;

	public InboxHead(InboxDrawer drawer)
	{
		_drawer = drawer;
		// The chip is a button and the list takes input for its tap targets -
		// a catcher here would swallow them.
		MouseFilter = MouseFilterEnum.Ignore;
	}

	/// <summary>
	/// Subscribing on entering the tree and unsubscribing on leaving keeps the static event from
	/// holding a detached head, and re-adding the node re-subscribes.
	/// </summary>
	public override void _EnterTree() => RouteStyle.PaletteChanged += QueueRedraw;

	public override void _ExitTree() => RouteStyle.PaletteChanged -= QueueRedraw;

	/// <summary>
	/// The drawer owns the pass; this node only supplies the canvas and size.
	/// </summary>
	public override void _Draw() => _drawer.DrawHead(this);
}
