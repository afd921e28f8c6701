/*
 * Stores atlas parameters as keys mapped to arrays of raw strings. Add throws if the key already
 * exists.
 */
using System;
using System.Collections.Generic;

namespace CloneDash.Compatibility.MuseDash;

public partial class ParametersReader(Dictionary<string, string[]> kvps)
{
    private Dictionary<string, string[]> values = kvps;

    public void Add(string key, string[] values)
    {
        this.values.Add(key, values);
    }
    
    /// <summary>
    /// Reads the first value stored under the key.
    /// </summary>
    public T Read<T>(string key) where T : IParsable<T> => Read<T>(key, 0);
}
