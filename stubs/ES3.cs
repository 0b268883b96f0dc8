// Stand-in for the host game's save library (Easy Save 3): values kept under keys in a JSON file.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

public static class ES3
{
    public static void Save<T>(string key, T value, string filePath)
    {
        Dictionary<string, JsonElement> values = Read(filePath);
        values[key] = JsonSerializer.SerializeToElement(value);
        File.WriteAllText(filePath, JsonSerializer.Serialize(values));
    }

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out JsonElement value) ? value.Deserialize<T>()! : defaultValue;

    private static Dictionary<string, JsonElement> Read(string filePath) => File.Exists(filePath)
        ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(filePath)) ?? []
        : [];
}
