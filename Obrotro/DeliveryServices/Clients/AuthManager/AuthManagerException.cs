/*
 * Base exception for library result codes, holding an AuthManagerResult and a message.
 * ThrowOnFailure is the entry point: it returns on success, fetches the library's description when
 * no message is given, and picks the exception type from the code's range. The uint constructors
 * map codes that are not AuthManagerResult values to Unexpected.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
	public class AuthManagerException : Exception
	{
        private AuthManagerResult _result;
        private string _message;

        public AuthManagerException(AuthManagerResult amResult)
        {
            _result = amResult;
        }

        public AuthManagerException(AuthManagerResult amResult, string message)
        {
            _result = amResult;
            _message = message;
        }

        public AuthManagerException(ConnectionResult connectionResult, string message)
        {
            _result = ConvertResult((uint)connectionResult);
            _message = message;
        }

        internal AuthManagerException(uint amResult, string message)
        {
            _result = ConvertResult(amResult);
            // A description defined on the AuthManagerResult value wins over the passed message;
            // the passed message is kept only when that description is empty.
            _message = ConvertMessage(_result, message);
        }

        internal AuthManagerException(uint amResult)
        {
            _result = ConvertResult(amResult);
        }

        internal AuthManagerException(AuthManagerException ex)
        {
            _result = ConvertResult((uint)ex.Result);
            _message = ConvertMessage(_result, ex.Message);
        }
		
		public AuthManagerResult Result
		{
			get { return _result; }
		}

        public override string Message
        {
            // Null for the constructors that take no message.
            get { return _message; }
        }

        protected AuthManagerException()
        {
            _result = AuthManagerResult.Unexpected;
            _message = "";
        }

        private AuthManagerResult ConvertResult(uint amResult)
        {            
            return SdkInternal.EnumEx.TryConvertWithDefault<uint, AuthManagerResult>(amResult, AuthManagerResult.Unexpected);
        }

        private string ConvertMessage(AuthManagerResult amResult, [MarshalAs(UnmanagedType.LPWStr)] string message)
        {
            string defaultDescription = SdkInternal.EnumEx.GetValueDescription<AuthManagerResult>(amResult);
            if (String.IsNullOrEmpty(defaultDescription))
            {
                return message;
            }
            return defaultDescription;
        }
        
        private static bool IsInRange(uint target, uint lower, uint upper)
        {
            // Swapping the bounds makes argument order irrelevant; both ends are inclusive.
            if (lower > upper)
            {
                uint tmp = upper;
                upper = lower;
                lower = tmp;
            }
            return (target >= lower) && (target <= upper);
        }

        public static void ThrowOnFailure(uint amResult, string message = null)
        {
            if (AMErrors.AM_SUCCEEDED(amResult))
            {
                return;
            }

            if (message == null)
            {
                // Marshal.PtrToStringUni returns null for a zero pointer, so the fallback keeps
                // the message non-null.
                message = Marshal.PtrToStringUni(ObrotroAuthManagerSDK.ObrotroAuthManager_GetAMResultDescription(amResult));
                message = message ?? "";
            }

            // Order matters: 0xFE7E is tested before the 0xFE00–0xFE7F range, so it gives
            // HttpsTrustException with flags 0, not HttpException. For example, 0xFF12 gives
            // ConnectionException, 0xFE90 gives AuthenticationException, 0xFE10 gives
            // HttpException, and a failing code outside all ranges gives the base type.
            if (IsInRange(amResult, AMErrors.AM_ERROR_CONNECTION_RANGE_LOWER, AMErrors.AM_ERROR_CONNECTION_RANGE_UPPER))
            {
                throw new ConnectionException(amResult, message);
            }
            else if (IsInRange(amResult, AMErrors.AM_ERROR_AUTH_RANGE_LOWER, AMErrors.AM_ERROR_AUTH_RANGE_UPPER))
            {
                throw new AuthenticationException(amResult, message);
            }
            else if (amResult == AMErrors.AM_ERROR_HTTP_SERVER_CERTIFICATE_NOT_TRUSTED)
            {
                throw new HttpsTrustException(amResult, message, 0);
            }
            else if (IsInRange(amResult, AMErrors.AM_ERROR_HTTP_RANGE_LOWER, AMErrors.AM_ERROR_HTTP_RANGE_UPPER))
            {
                throw new HttpException(amResult, message);
            }
            else
            {
                throw new AuthManagerException(amResult, message);
            }
        }
	}
}
