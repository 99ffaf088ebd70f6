// Stand-in for Easy Save 3 (ES3), the game's save library: each save is a JSON file of keys
// beside the program. Not Easy Save's code or file format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

public static class ES3
{
    /// <summary>
    /// Paths are taken relative to the program's folder here; Easy Save resolves a relative path
    /// against Application.persistentDataPath.
    /// </summary>
    static string PathOf(string filePath) => Path.Combine(AppContext.BaseDirectory, filePath);

    static Dictionary<string, JsonElement> Read(string filePath) =>
        File.Exists(PathOf(filePath))
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(PathOf(filePath)))
            : new Dictionary<string, JsonElement>();

    static void Write(string filePath, Dictionary<string, JsonElement> keys) =>
        File.WriteAllText(PathOf(filePath), JsonSerializer.Serialize(keys));

    public static void Save<T>(string key, T value, string filePath)
    {
        var keys = Read(filePath);
        keys[key] = JsonSerializer.SerializeToElement(value);
        Write(filePath, keys);
    }

    public static T Load<T>(string key, string filePath) =>
        Read(filePath).TryGetValue(key, out var v) ? v.Deserialize<T>() : throw new KeyNotFoundException("Key \"" + key + "\" was not found in " + filePath);

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out var v) ? v.Deserialize<T>() : defaultValue;

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath)
    {
        var keys = Read(filePath);
        if (keys.Remove(key)) Write(filePath, keys);
    }

    public static void DeleteFile(string filePath) => File.Delete(PathOf(filePath));
}
