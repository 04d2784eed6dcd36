using System;

namespace Dazzle.Model
{
    /// <summary>Why a store refused the user's credentials.</summary>
    public enum CredentialsFailure
    {
        /// <summary>No failure: the user cancelled.</summary>
        None,
        NoCredentials,
        InvalidCredentials,
        ValidCredentialsPasswordChangeRequired,
        ValidCredentialsExpired,
        ValidCredentialsAccountLocked,
        ValidCredentialsAccountDisabled,
        ValidCredentialsAccountRestriction,
        /// <summary>Not a credentials problem.</summary>
        Other
    }

    public enum CredChangeStatus
    {
        Changed,
        Cancelled,
        NoAuthMethods
    }

    /// <summary>A request to a store failed.</summary>
    public class CommsError : Exception
    {
        public CommsError(IProvider provider, string message)
            : this(provider, message, CredentialsFailure.Other)
        {
        }

        public CommsError(IProvider provider, string message, CredentialsFailure credentialsProblem)
            : base(message)
        {
            Provider = provider;
            CredentialsProblem = credentialsProblem;
        }

        /// <summary>errorId: the store's own name for the failure.</summary>
        public CommsError(IProvider provider, string message, string errorId)
            : this(provider, message)
        {
            ErrorId = errorId;
        }

        public IProvider Provider { get; private set; }

        public CredentialsFailure CredentialsProblem { get; private set; }

        public string ErrorId { get; private set; }

        public bool WasAppRemoved { get; set; }

        /// <summary>The store refused the credentials: new ones may succeed.</summary>
        public bool UpdateCredentialsAndRetry
        {
            get { return CredentialsProblem != CredentialsFailure.None && CredentialsProblem != CredentialsFailure.Other; }
        }
    }

    /// <summary>The store is preparing the resource: ask again after retrySpan, giving retryKey.</summary>
    public class RetryException : Exception
    {
        public TimeSpan retrySpan;

        public string retryKey;
    }
}
