/*
 * Lists three command kinds: none, a purchase and an info request.
 */
namespace WeatherNeutralizer;

internal enum NeutralizerCommand
{
    None,
    Purchase,
    Info
}
