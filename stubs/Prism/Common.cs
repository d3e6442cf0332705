// Stand-in for Prism's Prism.Common.ParametersBase (Prism is not served here): named values handed
// on with a navigation request.
using System.Collections;

namespace Prism.Common;

public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly List<KeyValuePair<string, object?>> entries = new();

    public object? this[string key] => entries.FirstOrDefault(e => e.Key == key).Value;

    public void Add(string key, object? value) => entries.Add(new KeyValuePair<string, object?>(key, value));

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
