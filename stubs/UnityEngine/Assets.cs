// Stand-in for Unity's AssetBundle: a bundle is a text list of asset names, one a line; LoadAsset gives a blank placeholder of that name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine;

public class AssetBundle : Object
{
    private string[] m_Paths;
    [NonSerialized] private GameObject m_Holder;
    [NonSerialized] private readonly Dictionary<string, Object> m_Assets = new();

    private static AssetBundle FromText(string text)
        => new() { m_Paths = text.Split('\n').Select(l => l.Trim().TrimStart('\uFEFF')).Where(l => l.Length > 0).ToArray() };
    public static AssetBundle LoadFromFile(string path)
    {
        if (File.Exists(path)) return FromText(File.ReadAllText(path));
        Debug.LogError("Unable to open archive file: " + path);
        return null;
    }
    // Reads the stream to its end and leaves it open.
    public static AssetBundle LoadFromStream(Stream stream) => FromText(new StreamReader(stream).ReadToEnd());
    public string[] GetAllAssetNames() => m_Paths.Select(p => p.ToLowerInvariant()).ToArray();

    // The asset of that path or file name (with or without extension, any case): a GameObject
    // (a prefab under an inactive holder) with a MeshFilter over a small box mesh and a MeshRenderer,
    // or a blank Sprite; the same object on every load.
    public T LoadAsset<T>(string name) where T : Object
    {
        string path = m_Paths.FirstOrDefault(p => new[] { p, Path.GetFileName(p), Path.GetFileNameWithoutExtension(p) }
            .Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)));
        if (path == null) return null;
        string key = path + "|" + (typeof(T) == typeof(Sprite) ? "Sprite" : "GameObject");
        if (!m_Assets.TryGetValue(key, out var asset) || !asset) m_Assets[key] = asset = Create(Path.GetFileNameWithoutExtension(path), typeof(T) == typeof(Sprite));
        return asset as T ?? (asset as GameObject)?.GetComponent<T>();
    }

    private Object Create(string assetName, bool sprite)
    {
        if (sprite)
        {
            var s = Sprite.Create(new Texture2D(4, 4) { name = assetName }, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            s.name = assetName;
            return s;
        }
        if (!m_Holder)
        {
            m_Holder = new GameObject("AssetBundle");
            m_Holder.SetActive(false);
        }
        var go = new GameObject(assetName);
        go.transform.SetParent(m_Holder.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.CreateBox(assetName, new Vector3(0.2f, 0.2f, 0.2f));
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = assetName };
        return go;
    }
}
