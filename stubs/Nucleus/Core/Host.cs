/*
 * Stand-in for the engine: the host's data store, small values kept between runs as JSON in
 * cfg/datastore.json.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nucleus.Core;

public static class Host
{
	private static string StoreFile => Path.Combine(EnginePaths.Root, "cfg", "datastore.json");

	private static JObject Read() => File.Exists(StoreFile) ? JObject.Parse(File.ReadAllText(StoreFile)) : [];

	public static T? GetDataStore<T>(string key)
	{
		lock (typeof(Host))
			return Read().TryGetValue(key, out JToken? value) ? value.ToObject<T>() : default;
	}

	public static void SetDataStore<T>(string key, T value)
	{
		lock (typeof(Host))
		{
			JObject store = Read();
			store[key] = value is null ? JValue.CreateNull() : JToken.FromObject(value);
			Directory.CreateDirectory(Path.GetDirectoryName(StoreFile)!);
			File.WriteAllText(StoreFile, store.ToString(Formatting.Indented));
		}
	}
}
