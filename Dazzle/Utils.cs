using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Dazzle
{
    public static class Utils
    {
        /// <summary>Appends a new element named name to e and returns it.</summary>
        public static XmlElement AppendChild(this XmlElement e, string name)
        {
            return (XmlElement)e.AppendChild(e.OwnerDocument.CreateElement(name));
        }

        /// <summary>The first direct child element named name, or null.</summary>
        public static XmlElement GetChildByTagName(this XmlElement e, string name)
        {
            return e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.Name == name);
        }

        /// <summary>The texts of the direct child elements named name.</summary>
        public static IEnumerable<string> GetChildListByTagName(XmlElement e, string name)
        {
            return e.ChildNodes.OfType<XmlElement>().Where(c => c.Name == name).Select(c => c.InnerText).ToList();
        }

        public static bool IsDemoResource(string rid)
        {
            return Config.DemoResources.Split(';').Contains(rid);
        }

        /// <summary>
        /// The registry key name of a new store: the letters and digits of its name, in lower case
        /// (the registry gives key names back in any case).
        /// </summary>
        public static string StoreIdFromStoreName(string name)
        {
            StringBuilder id = new StringBuilder();
            foreach (char c in name.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c))
                {
                    id.Append(c);
                }
            }
            return id.Length == 0 ? "store" : id.ToString();
        }
    }

    public static class ListUtils
    {
        public static void ReplaceContents<T>(IList<T> target, IEnumerable<T> source)
        {
            List<T> items = source.ToList();
            target.Clear();
            foreach (T item in items)
            {
                target.Add(item);
            }
        }
    }
}
