using System;
using Godot;

namespace ArrowFlow.UI
{
    /// <summary>
    /// Report sheet for the player card overlay.
    /// </summary>
    internal sealed partial class PlayerCardReport : PlayerCardOverlay
    {
        internal const int NoteMax = 120;

        // Player facing labels.
        internal static readonly string[] Reasons =
        {
            "Offensive or rude",
            "Pretends to be someone else",
            "Other",
        };

        private readonly string _name;
        private readonly Action<string, Action<bool>> _send;

        // The whole report body lives in its own drawer so it can rise over the card
        // sheet rather than replacing it outright. It is created in _Ready and
        // parented to this overlay's shared parent.
        private PlayerCardReportDrawer _drawer;

        public PlayerCardReport(string name, Action<string, Action<bool>> send)
        {
            _name = name;
            _send = send;

            // Whatever fills the card has to pass touches through to the drawer on
            // top of it.
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Ready()
        {
            var drawer = new PlayerCardReportDrawer(_name, _send) { Name = "ReportDrawer" };
            _drawer = drawer;
            drawer.TreeExiting += () =>
            {
                // When the drawer goes, so does this overlay, unless it is already freed.
                if (IsInstanceValid(this)) Close();
            };

            // The drawer belongs to the card's shared parent rather than to the
            // overlay so it slides over the card instead of shrinking inside it.
            Node parent = this;
            Node grandparent;
            // Walks up to the nearest BottomDrawer ancestor; if there is none, the walk stops at
            // the tree root.
            while (parent is not BottomDrawer && (grandparent = parent.GetParent()) != null)
                parent = grandparent;

            (parent.GetParent() ?? parent).AddChild(drawer);
        }

        public override void _ExitTree()
        {
            base._ExitTree();
            // Skips a drawer that is already freed or queued, so closing the overlay from the
            // drawer's own TreeExiting handler does not close the drawer a second time.
            if (_drawer != null && IsInstanceValid(_drawer) && !_drawer.IsQueuedForDeletion())
                _drawer.Close();
        }

        internal PlayerCardReportDrawer Drawer => _drawer;

        // The drawer's sheet, or an empty rect once the drawer is gone.
        internal override Rect2 Panel
        {
            get
            {
                var drawer = _drawer;
                // A freed drawer gives an empty rect, so callers still get a value after teardown.
                return drawer != null && IsInstanceValid(drawer) ? drawer.SheetRect : new Rect2();
            }
        }
        /// <summary>
        /// These pass-throughs assume _Ready has run; before that Drawer is null.
        /// </summary>
        internal int Selected => Drawer.Selected;
        internal bool Sending => Drawer.Sending;
        internal LineEdit Note => Drawer.Note;
        internal Button SendButton => Drawer.GetNode<Button>("SendBtn");
        internal string ReasonText => Drawer.ReasonText;
    }
}
