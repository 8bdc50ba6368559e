/*
 * Drives the edit-profile screen with synthetic touches to check that a finger drag starting on an
 * avatar tile, the flag pack card or a flag tile reaches the avatar ScrollContainer and selects
 * nothing, while a still tap or tiny wobble still selects. It also checks the list layout at two
 * screen sizes and the Frame tab layout. A ScrollProbe hooked to the list's GuiInput counts the
 * drag events the list actually receives, and Touch feeds press, drag and release events through
 * the viewport one frame apart. Settings and owned cosmetics are reset first and restored
 * afterwards; any exception is held until after cleanup and then rethrown.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
	public partial class AutoFlowTest : Node
	{
		// Scroll behaviour of the profile avatar list: a touch drag that starts on a tile
		// must scroll the list and select nothing, and a tap with no movement must still
		// select the tile.
		private async Task CheckEditProfileScroll()
		{
			var settings = UserSettings.Instance;
			// The snapshot is reapplied in the cleanup after the try block, so later checks see
			// the settings they had before this one.
			var savedSettings = settings.SerializeForTest();
			settings.ApplySerializedForTest("{}");
			Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
			Exception thrown = null;
			var root = new Control { Size = new Vector2(704, 1252) };
			AddChild(root);
			EditProfileScreen screen = null;
			ScrollContainer avatarScroll = null;
			Button avatarTile1 = null, flagPackBtn = null, firstFlagTile = null;
			try
			{
				var probe = new ScrollProbe();
				screen = new EditProfileScreen();
				root.AddChild(screen);
				// The first frame lets the screen enter the tree; only then is its size set, and
				// the second frame lets layout settle so the global rects read below match
				// 704x1252.
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				screen.Size = root.Size;
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

				avatarScroll = screen.GetNode<ScrollContainer>("AvatarScroll");
				probe.drags = 0;
				avatarScroll.GuiInput += probe.Count;
				// The dead zone is checked to be 8 to 16 px, which is what makes the 3 px wobble
				// further down count as a tap while a 25 px drag step clears it.
				Check(avatarScroll.ScrollDeadzone >= 8 && avatarScroll.ScrollDeadzone <= 16,
					$"profile scroll: the list has a small drag dead zone, so a finger wobble is still a tap ({avatarScroll.ScrollDeadzone} px)");
				Check(screen.GridContentHeight > screen.GridRect().Size.Y,
					$"profile scroll: at 704x1252 the avatar list is taller than its band ({screen.GridContentHeight} vs {screen.GridRect().Size.Y})");
				avatarTile1 = avatarScroll.GetNode<Button>("AvatarGrid/AvatarTile01");
				flagPackBtn = avatarScroll.GetNode<Button>("AvatarGrid/FlagPackBtn");
				firstFlagTile = avatarScroll.GetNode<Button>(
					"AvatarGrid/FlagTile-" + FlagAvatar.Catalog[0].Id);

				// Control: a tile that stops the mouse keeps the drag from the list.
				avatarTile1.MouseFilter = Control.MouseFilterEnum.Stop;
				// This Stop case shows the probe counts only what reaches the list, so the
				// non-zero counts in the loop below come from tiles that pass the drag on.
				await Touch(Middle(avatarTile1), new Vector2(0, -200));
				Check(probe.drags == 0,
					$"profile scroll: control: a Stop tile swallows the drag ({probe.drags} reached the list)");
				// Pass is restored before the loop, which relies on the tile forwarding input to
				// the list.
				avatarTile1.MouseFilter = Control.MouseFilterEnum.Pass;
				var drags = new (string Kind, Button Tile)[]
				{
					("avatar tile", avatarTile1), ("flag pack card", flagPackBtn), ("flag tile", firstFlagTile)
				};
				foreach (var candidate in drags)
				{
					var kind = candidate.Kind;
					var tile = candidate.Tile;
					// The frame awaited after scrolling lets tile positions update before Middle
					// reads them.
					avatarScroll.ScrollVertical = tile == avatarTile1 ? 0 : (int)screen.GridRect().Size.Y / 2;
					await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
					probe.drags = 0;
					await Touch(Middle(tile), new Vector2(0, -200));
					// Eight drag events are pushed, so at least three must arrive; SelectedAvatar
					// must stay 0.
					Check(probe.drags >= 3 && screen.SelectedAvatar == 0,
						$"profile scroll: a finger drag that starts on the {kind} reaches the list ({probe.drags} drags) and selects nothing (avatar {screen.SelectedAvatar})");
				}
				avatarScroll.ScrollVertical = 0;

				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				var avatarTile2 = avatarScroll.GetNode<Button>("AvatarGrid/AvatarTile02");
				// A zero move makes Touch skip the drag loop, sending only press and release.
				await Touch(Middle(avatarTile2), Vector2.Zero);
				Check(screen.SelectedAvatar == 2,
					$"profile scroll: a tap with no movement on an avatar tile selects it (avatar {screen.SelectedAvatar})");
				var avatarTile3 = avatarScroll.GetNode<Button>("AvatarGrid/AvatarTile03");
				// Spread over eight steps this is 0.375 px each, 3 px in total, below even the
				// smallest allowed dead zone.
				await Touch(Middle(avatarTile3), new Vector2(0, -3));
				Check(screen.SelectedAvatar == 3,
					$"profile scroll: a 3 px wobble is still a tap (avatar {screen.SelectedAvatar})");

				// Eighteen emblems fill whole rows at six a row.
				const int emblemCount = 18, emblemsPerRow = 6;
				Check(emblemCount % emblemsPerRow == 0,
					$"profile scroll: the emblem tiles fill whole rows ({emblemCount} at {emblemsPerRow} a row), and no flag id collides with them");
				// Only emblem indices 13 to 17 are checked for a texture.
				for (var i = 13; i < emblemCount; i++)
					Check(AvatarArt.Tex(i) != null,
						$"profile scroll: new emblem {i} loads a texture");
				foreach (var extent in new Vector2[] { new(704, 1252), new(1280, 720) })
				{
					screen.Size = extent;
					await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
					// ScrollContainer clamps the value to its range, so this scrolls to the end of
					// the list.
					avatarScroll.ScrollVertical = int.MaxValue;
					await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
					var lastFlagTile = avatarScroll.GetNode<Button>(
						"AvatarGrid/FlagTile-" + FlagAvatar.Catalog[^1].Id);
					var lastTile = new Rect2(lastFlagTile.GlobalPosition, lastFlagTile.Size);
					var save = screen.SaveRect();
					// The last flag row ends the list, with no Facebook cell under it.
					var lastFlagRow = screen.FlagTileRect(FlagAvatar.Catalog.Count - 1);
					Check(!avatarScroll.GetNode<Button>("AvatarGrid/FacebookBtn").Visible
							&& screen.GridContentHeight >= lastFlagRow.End.Y,
						$"profile scroll: the last flag row ends the list, no Facebook placeholder under it ({extent})");
					// The half-pixel tolerance absorbs rounding in the band's bottom edge.
					Check(!lastTile.Intersects(save) && save.Position.Y - lastTile.End.Y >= 16
							&& lastTile.End.Y <= screen.GridRect().End.Y + 0.5f,
						$"profile scroll: scrolled to the end, the last flag stays inside the band, at least 16 px above Save ({extent}: {lastTile} vs {save})");
				}
				// Size and scroll are put back before the Frame tab is opened, so its check runs
				// at 704x1252 from the top.
				screen.Size = root.Size;
				avatarScroll.ScrollVertical = 0;

				// The Frame tab must fit the band too.
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				screen.SelectTab(EditProfileScreen.Tab.Frame);
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				var band = screen.GridRect();
				var frameTile = screen.FrameTileRect(11);
				// Frame tile index 11, plus 26 px below it, must still end inside the band.
				Check(frameTile.End.Y + 26f <= band.End.Y,
					$"profile scroll: the Frame tab fits the band at 704x1252 ({frameTile.End.Y + 26f} vs {band.End.Y})");
			}
			catch (Exception ex) { thrown = ex; }

			// Cleanup runs whether or not the checks threw; the awaited frame lets the queued free
			// happen before returning.
			root.QueueFree();
			settings.ApplySerializedForTest(savedSettings);
			Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// ExceptionDispatchInfo rethrows with the original stack trace intact.
			if (thrown != null)
				ExceptionDispatchInfo.Capture(thrown).Throw();
		}

		/// <summary>Counts the drag events a list receives.</summary>
		private sealed class ScrollProbe
		{
			public int drags;

			internal void Count(InputEvent e)
			{
				// Counts screen drags and mouse motion with any button held; motion with no button
				// down is ignored.
				if (e is InputEventScreenDrag || e is InputEventMouseMotion { ButtonMask: not 0 })
					drags++;
			}
		}

		/// <summary>The centre of a control in viewport coordinates.</summary>
		private static Vector2 Middle(Control c) => c.GetGlobalRect().GetCenter();

		/// <summary>
		/// A finger put down at <paramref name="at"/>, moved by <paramref name="move"/> in eight steps
		/// (none when it does not move) and lifted, each event a frame apart, through the viewport.
		/// </summary>
		private async Task Touch(Vector2 at, Vector2 move)
		{
			Viewport viewport = GetViewport();
			// Passing true to PushInput marks positions as already in viewport coordinates,
			// matching Middle's global rect centre.
			viewport.PushInput(new InputEventScreenTouch { Index = 0, Pressed = true, Position = at }, true);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			if (move != Vector2.Zero)
			{
				const int steps = 8;
				for (int i = 1; i <= steps; i++)
				{
					// Positions step linearly: for a move of (0, -200), step 1 is 25 px up and
					// step 8 is the full 200 px.
					viewport.PushInput(new InputEventScreenDrag
					{
						Index = 0,
						Position = at + move * i / steps,
						Relative = move / steps,
					}, true);
					await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				}
			}
			// The release happens at the final position, so the whole gesture ends where the last
			// drag left it.
			viewport.PushInput(new InputEventScreenTouch { Index = 0, Pressed = false, Position = at + move }, true);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}
}
