// Stand-in for Easy Save 3's static ES3 API (see README): a key/value store per save file name, kept as
// a JSON object in <Application.persistentDataPath>/<filePath> (see ES3.PathOf) and read fresh on every
// call, so copying a save file aside and back works. Uses System.Text.Json.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;

public static class ES3
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

    /// <summary>Where a save name is kept: &lt;Application.persistentDataPath&gt;/&lt;filePath&gt; (a JSON object).</summary>
    public static string PathOf(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) throw new ArgumentException("ES3 needs a file path.", nameof(filePath));
        return Path.IsPathRooted(filePath) ? filePath : Path.Combine(Application.persistentDataPath, filePath);
    }

    private static JsonObject Read(string filePath)
    {
        string path = PathOf(filePath);
        if (!File.Exists(path)) return new JsonObject();
        string text = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        return JsonNode.Parse(text) as JsonObject ?? throw new FormatException($"ES3 file {path} is not a JSON object.");
    }

    private static void Write(string filePath, JsonObject data)
    {
        string path = PathOf(filePath);
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, data.ToJsonString(Options));
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        var data = Read(filePath);
        data[key] = JsonSerializer.SerializeToNode(value, Options);
        Write(filePath, data);
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        var data = Read(filePath);
        if (!data.TryGetPropertyValue(key, out var node)) return defaultValue;
        return node == null ? default : node.Deserialize<T>(Options);
    }

    public static bool KeyExists(string key, string filePath)
    {
        if (!File.Exists(PathOf(filePath))) return false;
        return Read(filePath).ContainsKey(key);
    }
}
