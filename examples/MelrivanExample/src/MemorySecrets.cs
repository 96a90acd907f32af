/*
 * A secret store that keeps the device id in memory, for one run of the example.
 */
using Melrivan.Core;

namespace Melrivan.Example;

/// <summary>Keeps the device id for this run only.</summary>
public sealed class MemorySecrets : ISecretStore
{
    readonly Dictionary<string, string> _values = new();
    public string? Get(string name) => _values.GetValueOrDefault(name);
    public void Set(string name, string value) => _values[name] = value;
}
