namespace WeatherNeutralizer;

/// <summary>
/// PurchasePolicy's answers. Crosses the network as a byte in reply messages.
/// </summary>
internal enum PurchaseResult : byte
{
    Accepted,
    NotReady,
    Busy,
    InvalidBuyer,
    Travelling,
    WrongMoon,
    PriceChanged,
    AlreadyMild,
    UnsupportedWeather,
    InsufficientCredits,
    Cancelled,
    Complete
}
