/*
 * Splits a description into free text and a trailing KEYWORDS: section with one anchored regular
 * expression, then reads each named group's repeated captures to build the keywords and
 * properties. Text without a matching KEYWORDS: section comes back unchanged, with no keywords or
 * properties. Property names and values are paired by capture position and grouped by name, so a
 * repeated name keeps every value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dazzle.PNAgent.Parsing
{
    /// <summary>
    /// Parser for PNAgent application descriptions.
    /// </summary>
    public class DescriptionParser : IDescriptionParser
    {
        // Each token is either a keyword or a name=value pair, where the value might be in quotes.
        // Token characters exclude whitespace and quotes.  Values may be empty strings.
        //   keyword
        //   keyword=
        //   name=value
        //   name="quoted value"
        private const string PropertyPattern = "(?'PropertyName'[^\\s\\=\\\"]+)\\=(?:(?:\\\"(?'PropertyValue'[^\\\"]*)\\\")|(?'PropertyValue'[^\\s\\=\\\"]*))";
        /// <summary>
        /// Excludes '=', so bar= fails here, and the property pattern takes it as bar with an empty
        /// value.
        /// </summary>
        private const string KeywordPattern = "(?'Keyword'[^\\s=\\\"]+)";

        // A full description is free text, followed by case-sensitive KEYWORDS: followed by one or more tokens as above.
        // The keywords can be in one or more tokens, e.g.:
        //   This is the description of the application KEYWORDS:foo bar="1" Baz="Quux"
        // 
        // The regular expression here is a shortcut to simplify the overall parsing logic.
        // See specific documentation for the ParsedDescription properties for details on expected values.
        //
        // The \s here would only match \x09-\x0d and \x20, not the unicode whitespace characters,
        // but the description will also be trimmed to make things cleaner.
        private static readonly string fullPattern = string.Format(
            "^(?'Description'.*?)(?:KEYWORDS\\:\\s*(?:{0}|{1})?(?:\\s+(?:{0}|{1}))*)\\s*$",
            KeywordPattern, PropertyPattern);
        /// <summary>
        /// The lazy Description group takes the shortest prefix before a KEYWORDS: whose remainder
        /// is all tokens. Because '.' does not match a newline, a line break in the text before it
        /// makes the match fail. Text KEYWORDS:foo bar="1" yields "Text ", keyword foo and property
        /// bar with value 1.
        /// </summary>
        private static readonly Regex FullPatternRegex = new Regex(fullPattern);

        private const string DescriptionGroupName = "Description";
        private const string KeywordGroupName = "Keyword";
        private const string PropertyNameGroupName = "PropertyName";
        private const string PropertyValueGroupName = "PropertyValue";

		/// <summary>
        /// Parses a PNAgent application description.
        /// </summary>
        /// <param name="rawDescription">The raw application description to parse.</param>
        /// <returns>A parsed version of the application description.</returns>
        public ParsedDescription ParseDescription(string rawDescription)
        {
            // A null description is matched as empty, which fails, and the original null is then
            // what gets returned.
            Match match = FullPatternRegex.Match(rawDescription ?? String.Empty);

            if (match.Success)
            {
                return CreateParsedDescriptionFromMatch(match);
            }

            // Without a KEYWORDS: section the text is returned untrimmed.
            return new ParsedDescription(rawDescription, null, null);
        }

        private static ParsedDescription CreateParsedDescriptionFromMatch(Match match)
        {
            return new ParsedDescription(
                (GetGroupValue(match, DescriptionGroupName) ?? String.Empty).Trim(),
                ExtractKeywords(match),
                ExtractProperties(match));
        }

        private static string[] ExtractKeywords(Match match)
        {
            List<string> keywords = GetGroupValues(match, KeywordGroupName);

            // Returns null rather than an empty array when no keyword was captured.
            return keywords == null ? null : keywords.ToArray();
        }

        private static Properties ExtractProperties(Match match)
        {
            List<string> propertyNames = GetGroupValues(match, PropertyNameGroupName);
            List<string> propertyValues = GetGroupValues(match, PropertyValueGroupName);

            // Null when the description had no name=value token.
            if (propertyNames == null || propertyValues == null)
            {
                return null;
            }

            Debug.Assert(propertyNames.Count == propertyValues.Count);
            Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();
            // Every property token records exactly one name capture and one value capture, quoted
            // or not, so index i in both lists belongs to the same token.
            for (int count = Math.Min(propertyNames.Count, propertyValues.Count), i = 0; i < count; i++)
            {
                MergeMultiProperty(dictionary, propertyNames[i], propertyValues[i]);
            }

            return new Properties(dictionary);
        }

        // Can't guarantee the order of matches, so build a dictionary that we can verify to make sure that
        // even if there are duplicates properties, the number of values match the number of names.
        // Other code will prefer to use the last value if multiple occurrences of the same property name are given.
        private static void MergeMultiProperty<TKey, TValue>(IDictionary<TKey, List<TValue>> dictionary, TKey key, TValue value)
        {
            List<TValue> list;
            // For a=1 a=2, a ends up mapped to "1" and "2" in capture order.
            if (dictionary.TryGetValue(key, out list))
            {
                list.Add(value);
            }
            else
            {
                dictionary.Add(key, new List<TValue> { value });
            }
        }

        private static string GetGroupValue(Match match, string groupName)
        {
            Group group = match.Groups[groupName];
            if (group == null)
            {
                return null;
            }

            return group.Value;
        }


        private static List<string> GetGroupValues(Match match, string groupName)
        {
            Group group = match.Groups[groupName];
            // Returning null for a group with no captures is what makes keywords and properties
            // null instead of empty.
            if (group == null || group.Captures == null || group.Captures.Count == 0)
            {
                return null;
            }

            List<string> captures = new List<string>();
            foreach (Capture capture in group.Captures)
            {
                captures.Add(capture.Value);
            }

            return captures;
        }
    }
}
