/*
 * Maps integer codes to AuthenticationResult members through a dictionary filled once, in the
 * static constructor, from every value of the enum. Convert returns AuthenticationResult.Unknown
 * for any code that is not a defined value.
 */
using System;
using System.Collections.Generic;
namespace Obrotro.DeliveryServices.Clients.AuthManager
{
    class AuthenticationResultConverter
    {
        private static Dictionary<int, AuthenticationResult> _lookupTable;

        static AuthenticationResultConverter()
        {
            _lookupTable = new Dictionary<int, AuthenticationResult>();
            Array results = Enum.GetValues(typeof(AuthenticationResult));
            for (int i = 0; i < results.Length; i++)
            {
                AuthenticationResult result = (AuthenticationResult)results.GetValue(i);
                // Enum.GetValues lists one entry per member name, so two members sharing a value
                // would make Add throw and the type fail to initialize.
                _lookupTable.Add((int)result, result);
            }
        }

        public static AuthenticationResult Convert(int code)
        {
        	AuthenticationResult result = AuthenticationResult.Unknown;
            if (_lookupTable.ContainsKey(code))
            {
                result = _lookupTable[code];
            }
            return result;
        }
    }
}
