using System;
using System.IO;

namespace Dazzle.DeliveryServicesClient
{
    public static class ConnectionParamUtils
    {
        /// <summary>
        /// Defaults a published content address: one with a scheme, or a local or shared path, is kept;
        /// any other (www.example.com/page) is taken as a web address.
        /// </summary>
        public static string NormalizeContent(string content)
        {
            string address = content.Trim();
            if (address.Length == 0 || Path.IsPathRooted(address) || address.IndexOf(":", StringComparison.Ordinal) > 0)
            {
                return content;
            }
            return "http://" + address;
        }
    }
}
