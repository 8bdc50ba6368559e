using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The row area of the inbox drawer. The drawing pass lives in <see cref="InboxDrawer"/>,
/// the same split as the head; this control only keeps the rounded box it is drawn with
/// and redraws whenever the palette changes.
/// </summary>
internal sealed partial class InboxList : Control
{
	private readonly InboxDrawer _drawer;

	private readonly StyleBoxFlat _box = new();

	public InboxList(InboxDrawer drawer)
	{
		_drawer = drawer;
		// The rows are buttons - a catcher here would swallow them.
		MouseFilter = MouseFilterEnum.Ignore;
		// The box is built once here and reused every draw, so each pass costs no allocation.
		_box.SetCornerRadiusAll(20);
	}

	/// <summary>
	/// Paired with the unsubscribe in _ExitTree so the static event never keeps a removed list
	/// alive or redraws it.
	/// </summary>
	public override void _EnterTree() => RouteStyle.PaletteChanged += QueueRedraw;

	public override void _ExitTree() => RouteStyle.PaletteChanged -= QueueRedraw;

	/// <summary>
	/// The drawer paints with this node and its box; palette colours are read at draw time.
	/// </summary>
	public override void _Draw() => _drawer.DrawList(this, _box);
}
