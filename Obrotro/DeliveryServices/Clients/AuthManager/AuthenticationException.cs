/*
 * Exception type that ThrowOnFailure raises for codes 0xFE80 through 0xFEFF; it only forwards to
 * AuthManagerException.
 */
namespace Obrotro.DeliveryServices.Clients.AuthManager
{
	public class AuthenticationException : AuthManagerException
	{
        public AuthenticationException(AuthManagerResult amResult)
            : base(amResult) { }

		public AuthenticationException(uint amResult, string message)
			: base(amResult, message) { }
	}
}
