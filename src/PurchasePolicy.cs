/*
 * Rules for a purchase: price clamping, the order of checks and the text for each result. Validate
 * returns the first failing check, so order decides what the player sees, e.g. a busy host reports
 * Busy even if credits are also short.
 */
using System;

namespace WeatherNeutralizer;

internal static class PurchasePolicy
{
    internal const double ChargeSeconds = 3.2;
    /// <summary>
    /// Host delay between acceptance and the weather clear, and the point past which clients skip
    /// the effect.
    /// </summary>
    internal const double ClearSeconds = 4.6;

    /// <summary>
    /// Clamps to 0..100000, e.g. -5 gives 0 and 250000 gives 100000.
    /// </summary>
    internal static int Price(int configured) => Math.Max(0, Math.Min(100000, configured));

    internal static PurchaseResult Validate(
        bool ready,
        bool busy,
        bool validBuyer,
        bool travelling,
        bool sameMoon,
        bool playable,
        bool supportedWeather,
        bool alreadyMild,
        int quote,
        int cost,
        int credits)
    {
        if (!ready) return PurchaseResult.NotReady;
        if (busy) return PurchaseResult.Busy;
        if (!validBuyer) return PurchaseResult.InvalidBuyer;
        if (travelling) return PurchaseResult.Travelling;
        if (!sameMoon || !playable) return PurchaseResult.WrongMoon;
        // Compared with the clamped price, so a stale quote gets PriceChanged before weather or
        // credit checks.
        if (quote != Price(cost)) return PurchaseResult.PriceChanged;
        if (!supportedWeather) return PurchaseResult.UnsupportedWeather;
        if (alreadyMild) return PurchaseResult.AlreadyMild;
        // Credits equal to the price are enough.
        return credits < Price(cost) ? PurchaseResult.InsufficientCredits : PurchaseResult.Accepted;
    }

    /// <summary>
    /// The default arm covers any value outside the listed results, such as an unknown byte cast on
    /// a client.
    /// </summary>
    internal static string Message(PurchaseResult result) => result switch
    {
        PurchaseResult.Accepted => "Purchase accepted. Charging the ship launcher...",
        PurchaseResult.NotReady => "Waiting for the host. Try again shortly.",
        PurchaseResult.Busy => "A Weather Neutralizer launch is already in progress. No credits spent.",
        PurchaseResult.InvalidBuyer => "Use the ship terminal while alive and inside the ship. No credits spent.",
        PurchaseResult.Travelling => "Wait until routing, landing or takeoff has finished. No credits spent.",
        PurchaseResult.WrongMoon => "The destination changed or cannot be neutralized. Request a new quote. No credits spent.",
        PurchaseResult.PriceChanged => "The host's price changed. Request a new quote. No credits spent.",
        PurchaseResult.AlreadyMild => "Weather is already mild. No launch needed; no credits spent.",
        PurchaseResult.UnsupportedWeather => "This custom weather is not supported. No credits spent.",
        PurchaseResult.InsufficientCredits => "Not enough group credits. No credits spent.",
        PurchaseResult.Cancelled => "Launch cancelled because the destination or flight state changed. Credits refunded.",
        PurchaseResult.Complete => "Launch complete. Weather neutralized: MILD.",
        _ => "Weather Neutralizer is unavailable."
    };
}
