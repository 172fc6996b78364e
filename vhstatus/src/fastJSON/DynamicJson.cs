/*
 * Wraps the object/array tree returned by fastJSON's JSON.Parse in a DynamicObject, so dynamic
 * code can read JSON objects by member name or string index and arrays by int index or foreach.
 * Nested objects are wrapped lazily each time they are accessed. The file also declares two plain
 * holder types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace fastJSON
{
    /// <summary>
    /// The root passed in must parse to a dictionary or a List&lt;object&gt;; the constructor
    /// assumes one of those two.
    /// </summary>
    internal class DynamicJson : DynamicObject, IEnumerable
    {
        private IDictionary<string, object> _dictionary { get; set; }
        private List<object> _list { get; set; }

        public DynamicJson(string json)
        {
            var parsed = JSON.Parse(json);
            if (parsed is IDictionary<string, object>)
            {
                _dictionary = (IDictionary<string, object>)parsed;
                return;
            }
            // Any other top-level value, such as a bare number or string, makes this cast throw
            // InvalidCastException.
            _list = (List<object>)parsed;
        }

        /// <summary>
        /// Wraps an already-parsed nested value; anything that isn't a dictionary leaves both
        /// backing fields null.
        /// </summary>
        private DynamicJson(object dictionary)
        {
            if (dictionary is IDictionary<string, object>)
            {
                _dictionary = (IDictionary<string, object>)dictionary;
            }
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            // Only valid for object-rooted instances; on an array root _dictionary is null and
            // this throws.
            return _dictionary.Keys.ToList();
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            // An int index reads the list and any other index is cast to string. A missing key or
            // out-of-range position throws instead of returning false.
            var index = indexes[0];
            if (index is int)
            {
                result = _list[(int)index];
            }
            else
            {
                result = _dictionary[(string)index];
            }

            if (result is IDictionary<string, object>)
            {
                result = new DynamicJson(result);
            }
            return true;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Tries the exact member name first, then its lowercase form, so obj.Name also finds a
            // key "name". Returning false makes the runtime binder raise its member-not-found
            // error.
            if (!_dictionary.TryGetValue(binder.Name, out result) &&
                !_dictionary.TryGetValue(binder.Name.ToLowerInvariant(), out result))
            {
                return false;
            }

            if (result is IDictionary<string, object>)
            {
                result = new DynamicJson(result);
            }
            else if (result is List<object>)
            {
                // Objects in an array are wrapped, but the array itself comes back as a plain
                // List<object>, so arrays nested inside it stay unwrapped.
                var items = new List<object>();
                foreach (var item in (List<object>)result)
                {
                    if (item is IDictionary<string, object>)
                    {
                        items.Add(new DynamicJson(item));
                    }
                    else
                    {
                        items.Add(item);
                    }
                }
                result = items;
            }

            return true;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // An object-rooted instance has no list, so enumerating it yields nothing rather than
            // throwing.
            foreach (var item in _list ?? new List<object>())
            {
                yield return item is IDictionary<string, object> ? new DynamicJson(item) : item;
            }
        }
    }

    internal sealed class DatasetSchema
    {
        public List<string> Info;
        public string Name;
    }

    internal class DataMemberAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
