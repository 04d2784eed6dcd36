/*
 * Immutable holder for the parser's three results, stored as given without copying, plus a derived
 * string that flattens keywords and properties into semicolon-terminated items.
 */
using System.Text;

namespace Dazzle.PNAgent.Parsing
{
    /// <summary>
    /// Container for the parsed pieces of an application description.
    /// </summary>
    public class ParsedDescription
    {
        private readonly string cleanedDescription;
        private readonly string[] keywords;
        private readonly Properties properties;

        /// <summary>
        /// Initializes a new instance of the ParsedDescription class.
        /// </summary>
        /// <param name="cleanedDescription">
        /// The "friendly" version of the description to hand to the user.  Usually free text.
        /// </param>
        /// <param name="keywords">
        /// Recognized keywords from the application description.  Can be null or empty if none were given.
        /// The names may have an optional trailing equals, but should not contain values.
        /// </param>
        /// <param name="properties">
        /// Properties from the application description.  Can be null or empty if none were given.
        /// </param>
        public ParsedDescription(string cleanedDescription, string[] keywords, Properties properties)
        {
            // Any argument may be null: ParseDescription passes null keywords and properties when
            // there is no KEYWORDS: section, and it can pass a null description too.
            this.cleanedDescription = cleanedDescription;
            this.keywords = keywords;
            this.properties = properties;
        }

        /// <summary>
        /// Gets the cleaned version of the original description.  This should be free text.
        /// </summary>
        /// <value>The cleaned version of the original description.</value>
        public string CleanedDescription
        {
            get
            {
                return this.cleanedDescription;
            }
        }

        /// <summary>
        /// Gets a collection of parsed keywords from the description.  This can be null or empty if there are no keywords.
        /// The names may have an optional trailing equals, but should not contain values.
        /// </summary>
        /// <value>The parsed keywords from the description.</value>
        public string[] Keywords
        {
            get
            {
                return this.keywords;
            }
        }

        /// <summary>
        /// Gets a collection of parsed properties from the description.  This can be null or empty if there are none.
        /// </summary>
        /// <value>The parsed properties from the description.</value>
        public Properties Properties
        {
            get
            {
                return this.properties;
            }
        }

        /// <summary>
        /// Gets a combined string containing both keywords and properties.
        /// </summary>
        /// <value>The string containing both keywords and properties.</value>
        public string KeywordAndPropertyString
        {
            get
            {
                // Keywords come first, then one name=value item per stored value, each ending in
                // ';'. Keyword foo and property bar with values 1 and 2 give "foo;bar=1;bar=2;".
                // Property order follows the dictionary's key order, nothing is escaped, and with
                // neither keywords nor properties the result is empty.
                StringBuilder returnValue = new StringBuilder();

                if (keywords != null)
                {
                    foreach (string keyword in keywords)
                    {
                        returnValue.Append(keyword);
                        returnValue.Append(';');
                    }
                }

                if (this.Properties != null)
                {
                    // A name with several values is repeated once per value.
                    foreach (string key in this.Properties.GetPropertyNames())
                    {
                        foreach (string value in this.Properties.GetPropertyValues(key))
                        {
                            returnValue.Append(key);
                            returnValue.Append('=');
                            returnValue.Append(value);
                            returnValue.Append(';');
                        }
                    }
                }

                return returnValue.ToString();
            }
        }
    }
}
