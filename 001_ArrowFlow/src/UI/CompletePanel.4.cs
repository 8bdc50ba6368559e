using Godot;

namespace ArrowFlow.UI;

public partial class CompletePanel : Control
{
}
