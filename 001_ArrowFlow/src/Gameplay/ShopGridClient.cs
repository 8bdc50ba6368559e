using System;
using System.Text.Json;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

// The client side of the Arrow Grid: the grid and its odds as the server last
// sent them, and the grid's three spends (buy, move, recycle), each one
// OnlineEconomy transaction whose answer carries the new grid.
internal static class ShopGridClient
{
    // The grid as last read or changed. Null = not read yet this session, or
    // the account was forgotten.
    internal static ShopGridBody? Grid { get; private set; }

    // The odds that came with the last grid read; null until one is read.
    internal static GridOddsBody? Odds { get; private set; }

    // True when the last grid read failed, so the screen can say so instead
    // of "loading".
    internal static bool LastRefreshFailed { get; private set; }

    // Raised whenever Grid, Odds or LastRefreshFailed change.
    internal static event Action? Changed;

    // Reads the grid again. onDone reports whether a grid was applied.
    internal static void Refresh(Action<bool>? onDone = null)
    {
        if (!OnlineEconomy.IsOnline || !OnlineEconomy.Rpc("grid_get", "{}", response =>
        {
            GridGetBody? body = response.Ok
                ? OnlineEconomy.Parse(response.Body, EconomyJsonContext.Default.GridGetBody)
                : null;
            if (body?.Grid == null)
            {
                if (response.Failure != NakamaFailure.Cancelled)
                {
                    GD.PushWarning($"ShopGridClient: grid_get failed ({response.Failure}): {response.Body}");
                }

                LastRefreshFailed = true;
                Changed?.Invoke();
                onDone?.Invoke(false);
                return;
            }

            Grid = body.Grid;
            Odds = body.Odds;
            LastRefreshFailed = false;
            Changed?.Invoke();
            onDone?.Invoke(true);
        }))
        {
            onDone?.Invoke(false);
        }
    }

    // Buys the item on a spot of the grid version the player saw.
    internal static bool Buy(int spot, int version, Action<SpendResult> onDone)
    {
        return Spend("grid_buy", key => JsonSerializer.Serialize(
            new GridBuyBody { IdempotencyKey = key, Version = version, Spot = spot },
            EconomyJsonContext.Default.GridBuyBody), onDone);
    }

    // Swaps two neighbouring spots of the held grid.
    internal static bool Move(int from, int to, Action<SpendResult> onDone)
    {
        int version = Grid?.Version ?? 0;
        return Spend("grid_move", key => JsonSerializer.Serialize(
            new GridMoveBody { IdempotencyKey = key, Version = version, From = from, To = to },
            EconomyJsonContext.Default.GridMoveBody), onDone);
    }

    // Rolls all nine spots of the held grid again.
    internal static bool Recycle(Action<SpendResult> onDone)
    {
        int version = Grid?.Version ?? 0;
        return Spend("grid_recycle", key => JsonSerializer.Serialize(
            new GridRecycleBody { IdempotencyKey = key, Version = version },
            EconomyJsonContext.Default.GridRecycleBody), onDone);
    }

    // One guarded transaction through OnlineEconomy. A success applies the
    // grid it carries; a refusal because the grid changed reads it again.
    private static bool Spend(string rpcId, Func<string, string> buildPayload, Action<SpendResult> onDone)
    {
        return OnlineEconomy.Send(
            new OnlineEconomy.SpendAction(rpcId, OnlineEconomy.NewIdempotencyKey(), buildPayload),
            result =>
            {
                if (result.Ok && result.Body?.Grid != null)
                {
                    Grid = result.Body.Grid;
                    LastRefreshFailed = false;
                    Changed?.Invoke();
                }
                else if (!result.Ok && result.Message == OnlineEconomy.GridChanged)
                {
                    // Nothing was charged; the screen only needs the grid as it stands now.
                    Refresh();
                }

                onDone(result);
            });
    }

    // Drops the held grid, for a sign-out or an account switch.
    internal static void Forget()
    {
        Grid = null;
        Odds = null;
        LastRefreshFailed = false;
        Changed?.Invoke();
    }

    // Test seam for installing a grid and odds without a grid_get.
    internal static void SetForTest(ShopGridBody? grid, GridOddsBody? odds)
    {
        Grid = grid;
        Odds = odds;
        LastRefreshFailed = false;
        Changed?.Invoke();
    }

    // The name a spot's tile shows for the held grid: the item's name, the
    // gem's bonus, or Empty.
    internal static string InsetName(int spot)
    {
        GridSpotBody? data = Grid?.Spots[spot];
        return data == null ? ""
            : data.IsItem ? ShopGridTile.ItemName(data)
            : data.IsGem ? ShopGridTile.GemLabel(data)
            : "Empty";
    }
}
