using System;

namespace WeatherNeutralizer;

internal static class WeatherControl
{
    /// <summary>
    /// Only the game's own weathers. A weather added by another mod lies outside the enum's values.
    /// </summary>
    internal static bool Supported(SelectableLevel level) => Enum.IsDefined(typeof(LevelWeatherType), level.currentWeather);

    internal static bool IsMild(SelectableLevel level) => level.currentWeather == LevelWeatherType.None;

    internal static void Clear(SelectableLevel level, bool includeRound)
    {
        level.currentWeather = LevelWeatherType.None;
        // The round on that moon has already taken its weather, so it is cleared as well.
        if (includeRound && TimeOfDay.Instance is not null && StartOfRound.Instance is not null && StartOfRound.Instance.currentLevel == level)
            TimeOfDay.Instance.currentLevelWeather = LevelWeatherType.None;
    }
}
