using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;
// Moved here from AutoFlowTest.FriendsDrawer.cs, which stays out of the build (README, "Test files out of the Godot build"):
// these members are used by test files that compile.
public partial class AutoFlowTest : Node
{
    // A plain inbox message for the badge checks.
    private static InboxMessage BadgeMessage(string id) =>
        new(id, "Hello", "Body", 1700000000000L, 0L,
            "", "", "", "", 0, 0, 0L, false, "", "");

    // The time of key k, with four keys across 0.4 s.
    private static double PopKey(int k) => 0.4 * k / 3d;
    private static bool Near(float a, float b) => Mathf.Abs(a - b) < 0.01f;

    // The friends drawer's wire shapes.

    private static string FriendJson(int n, string name, bool online,
        int level = 0, bool inDuel = false)
    {
        // Pads n to twelve digits to fill the last group of the UUID; 1 becomes "000000000001".
        var id = n.ToString("D12", CultureInfo.InvariantCulture);
        // Uses n mod 9, so ids 1 to 4 get avatar:01 to avatar:04 and id 9 wraps to avatar:00.
        var avatar = "avatar:0" + (n % 9);
        return $"{{\"user_id\":\"00000000-0000-4000-8000-{id}\"," +
               $"\"username\":\"{name}\",\"avatar_url\":\"{avatar}\"," +
               $"\"online\":{(online ? "true" : "false")}" +
               (level > 0 ? $",\"level\":{level}" : "") +
               (inDuel ? ",\"in_duel\":true" : "") + "}";
    }

    private static string FriendListJson(params string[] friends) =>
        "{\"friends\":[" + string.Join(",", friends) + "]}";

    // A challenge row as it arrives from the gateway.
    private static string PopRow(string id, string name, string code,
        long created, long expires = 99999999999999L) =>
        $"{{\"id\":\"{id}\",\"title\":\"{name} challenged you\",\"body\":\"Best of 3\"," +
        $"\"created_ms\":{created},\"expires_ms\":{expires}," +
        $"\"kind\":\"challenge\",\"sender_user_id\":\"u-{name}\",\"sender_username\":\"{name}\"," +
        $"\"code\":\"{code}\",\"best_of\":3,\"min_arrows\":10}}";

    private static string PopInbox(params string[] rows) =>
        "{\"messages\":[" + string.Join(",", rows) + "]}";
}
