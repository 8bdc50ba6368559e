using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// A scripted link server for the device-link checks: it answers the link_* calls at once,
    /// records each one by name with its request body, and runs as this test device. Any other
    /// call goes to the hook that was in place before. Dispose puts the hook and the device id
    /// back.
    /// </summary>
    private sealed class LinkScript : IDisposable
    {
        private readonly Func<string, string, Action<NakamaResponse>, bool>? _previousRpc;
        private readonly string? _previousDevice;

        /// <summary>The account's device count that link_status reports.</summary>
        public int Devices { get; set; } = 1;

        /// <summary>Whether link_status reports that another device joined.</summary>
        public bool Joined { get; set; }

        /// <summary>The answer to link_create_code, given its request body; null for a fresh code.</summary>
        public Func<string, NakamaResponse>? Create { get; set; }

        /// <summary>The answer to link_redeem, given its confirm flag; null for a linked account.</summary>
        public Func<bool, NakamaResponse>? Redeem { get; set; }

        /// <summary>The answer to link_sign_out_others; null for success.</summary>
        public NakamaResponse? SignOut { get; set; }

        /// <summary>Every link call made, in order: its rpc id and request body.</summary>
        public List<(string, string)> Calls { get; } = new();

        public LinkScript()
        {
            _previousRpc = OnlineEconomy.RpcForTest;
            _previousDevice = LinkDeviceClient.DeviceIdForTest;
            LinkDeviceClient.DeviceIdForTest = LinkTestDevice;
            LinkDeviceClient.ForgetStatusForTest();
            OnlineEconomy.RpcForTest = Answer;
        }

        public static NakamaResponse Ok(string body) => new(NakamaFailure.None, body);

        /// <summary>A refusal the way Nakama sends one: the reason in the body's message.</summary>
        public static NakamaResponse Refused(NakamaFailure failure, string reason) =>
            new(failure, "{\"message\":\"" + reason + "\"}");

        public int Count(string rpc) => Calls.Count(c => c.Item1 == rpc);

        /// <summary>The request body of the last call to rpc.</summary>
        public JsonElement Last(string rpc)
        {
            using var doc = JsonDocument.Parse(Calls.Last(c => c.Item1 == rpc).Item2);
            return doc.RootElement.Clone();
        }

        private bool Answer(string rpc, string payload, Action<NakamaResponse> done)
        {
            if (!rpc.StartsWith("link_", StringComparison.Ordinal))
                return _previousRpc != null && _previousRpc(rpc, payload, done);
            Calls.Add((rpc, payload));
            done(rpc switch
            {
                "link_create_code" => Create?.Invoke(payload)
                    ?? Ok("{\"code\":\"12345678\",\"expires_in\":3600,\"expires_at\":0}"),
                "link_redeem" => Redeem?.Invoke(Last(rpc).GetProperty("confirm").GetBoolean())
                    ?? Ok("{\"name\":\"Veteran\",\"linked\":true,\"levels\":null}"),
                "link_sign_out_others" => SignOut ?? Ok("{\"removed\":1}"),
                "link_status" => Ok("{\"devices\":" + Devices + ",\"joined\":" + (Joined ? "true" : "false") + "}"),
                _ => Ok("{}"),
            });
            return true;
        }

        public void Dispose()
        {
            OnlineEconomy.RpcForTest = _previousRpc;
            LinkDeviceClient.DeviceIdForTest = _previousDevice;
            LinkDeviceClient.ForgetStatusForTest();
        }
    }
}
