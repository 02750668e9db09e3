/*
 * Wraps a string-keyed Dictionary so every read and write takes the same private lock. Keys and
 * Values return array copies that don't follow later changes. Keys use the default ordinal
 * comparison.
 */
using System.Collections.Generic;
using System.Linq;


namespace TALDEZA.LanteTro
{
    public class ThreadSafeDictionary<T>
    {
        public string[] Keys
        {
            get
            {
                lock (_Lock)
                {
                    return _Dictionary.Keys.ToArray();
                }
            }
        }

        public T[] Values
        {
            get
            {
                lock (_Lock)
                {
                    return _Dictionary.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns false and sets t to default(T) when the name is missing.
        /// </summary>
        public bool Get(string name, out T t)
        {
            lock (_Lock)
            {
                return _Dictionary.TryGetValue(name, out t);
            }
        }

        public void Add(string name, T t)
        {
            lock (_Lock)
            {
                // Removing first makes Add overwrite an existing name instead of throwing on a
                // duplicate key.
                _Dictionary.Remove(name);
                _Dictionary.Add(name, t);
            }
        }

        public void Remove(string name)
        {
            lock (_Lock)
            {
                _Dictionary.Remove(name);
            }
        }

        public bool Contains(string name)
        {
            lock (_Lock)
            {
                return _Dictionary.ContainsKey(name);
            }
        }

        private object _Lock = new object();
        private Dictionary<string, T> _Dictionary = new Dictionary<string, T>();
    }
}
