// Stand-in for the HTTP library's Headers: case-insensitive header names, each with its list of values.
using System;
using System.Collections.Generic;

namespace HTTP
{
    public class Headers
    {
        internal readonly Dictionary<string, List<string>> m_values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public string Get(string name)
        {
            List<string> v;
            return m_values.TryGetValue(name, out v) && v.Count > 0 ? v[0] : null;
        }

        public void Set(string name, string value)
        {
            m_values[name] = new List<string> { value };
        }
    }
}
