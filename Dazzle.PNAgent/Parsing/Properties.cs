/*
 * Maps property names to lists of values. The input is copied on construction and again by
 * ToDictionary, so outside lists never share storage with the stored ones. Lookups return
 * read-only wrappers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Dazzle.PNAgent.Parsing
{
    /// <summary>
    /// Container class for application properties.
    /// </summary>
    public class Properties
    {
        private readonly Dictionary<string, List<string>> values;

        /// <summary>
        /// Initializes a new instance of the Properties class.
        /// </summary>
        /// <param name="initialValues">Initial values for the collection.</param>
        public Properties(IEnumerable<KeyValuePair<string, List<string>>> initialValues)
        {
            // A null input gives an empty collection; a null name is dropped, and a null list
            // becomes empty.
            this.values = CloneDictionary(initialValues);
        }

        /// <summary>
        /// Gets a collection of all the property names this Properties instance contains.
        /// </summary>
        /// <returns>The property names this instance contains.</returns>
        public ReadOnlyCollection<string> GetPropertyNames()
        {
            // Copies the current key list in the dictionary's enumeration order.
            return new ReadOnlyCollection<string>(this.values.Keys.ToList());
        }

        /// <summary>
        /// Gets all the values contained for a given property name.  If none, will return an empty collection.
        /// </summary>
        /// <param name="propertyName">The property name to retrieve values for.</param>
        /// <returns>A collection of the values for the specified property name.</returns>
        public ReadOnlyCollection<string> GetPropertyValues(string propertyName)
        {
            List<string> list;
            // Keys compare with the default case-sensitive string comparer, and a null
            // propertyName makes TryGetValue throw ArgumentNullException.
            if (this.values.TryGetValue(propertyName, out list))
            {
                // Wraps the stored list itself rather than a copy, and callers cannot change it
                // through the wrapper.
                return new ReadOnlyCollection<string>(list);
            }

            return new ReadOnlyCollection<string>(new List<string>());
        }

        /// <summary>
        /// Returns a copy of this instance as a Dictionary(String, List&lt;String&gt;).
        /// </summary>
        /// <returns>The copy of this instance.</returns>
        public Dictionary<string, List<string>> ToDictionary()
        {
            return CloneDictionary(this.values);
        }

        private static Dictionary<string, List<string>> CloneDictionary(
            IEnumerable<KeyValuePair<string, List<string>>> initialValues)
        {
            Dictionary<string, List<string>> newDictionary = new Dictionary<string, List<string>>();

            if (initialValues != null)
            {
                foreach (KeyValuePair<string, List<string>> pair in initialValues)
                {
                    string key = pair.Key;
                    List<string> list = pair.Value;
                    if (key != null)
                    {
                        // Add throws ArgumentException if the input repeats a key, which a plain
                        // Dictionary source cannot do.
                        newDictionary.Add(
                            key,
                            list != null
                            ? new List<string>(list)
                            : new List<string>());
                    }
                }
            }

            return newDictionary;
        }
    }
}
