// Part of the stand-in Northwind OData service (stubs/): one entity of its data set.
using System.Collections.Generic;

namespace NorthwindOData
{
    /// <summary>
    /// An entity as the feed writes it: its set, type and key text, its properties in order, and its
    /// navigation properties (an Entity, or a list of them for a collection).
    /// </summary>
    public sealed class Entity
    {
        public Entity(string set, string type, string key, params object[] namesAndValues)
        {
            Set = set;
            Type = type;
            Key = key;
            Properties = new List<KeyValuePair<string, object>>();
            Links = new Dictionary<string, object>();
            for (var i = 0; i < namesAndValues.Length; i += 2)
                Properties.Add(new KeyValuePair<string, object>((string)namesAndValues[i], namesAndValues[i + 1]));
        }

        public string Set { get; private set; }
        public string Type { get; private set; }
        public string Key { get; private set; }
        public List<KeyValuePair<string, object>> Properties { get; private set; }
        public Dictionary<string, object> Links { get; private set; }

        public object this[string property]
        {
            get { return Properties.Find(p => p.Key == property).Value; }
        }
    }
}
