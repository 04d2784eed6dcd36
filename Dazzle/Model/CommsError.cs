using System;
using System.Net;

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

        /// <summary>showAsCouldNotContactStore: the user is told that the store could not be reached.</summary>
        public CommsError(IProvider provider, string message, CredentialsFailure credentialsProblem, Exception innerException, bool showAsCouldNotContactStore)
            : base(message, innerException)
        {
            Provider = provider;
            CredentialsProblem = credentialsProblem;
            ShowAsCouldNotContactStore = showAsCouldNotContactStore;
        }

        public IProvider Provider { get; private set; }

        public CredentialsFailure CredentialsProblem { get; private set; }

        public string ErrorId { get; private set; }

        public bool WasAppRemoved { get; set; }

        /// <summary>The user cancelled (no credentials failure).</summary>
        public bool WasCancelled
        {
            get { return CredentialsProblem == CredentialsFailure.None; }
        }

        /// <summary>The store's certificate is not trusted.</summary>
        public bool WasCertificateError
        {
            get { return InnerException is WebException && ((WebException)InnerException).Status == WebExceptionStatus.TrustFailure; }
        }

        public bool ShowAsCouldNotContactStore { get; private set; }

        /// <summary>The store refused a new session: the user has as many as allowed (its error id SessionLimitExceeded).</summary>
        public bool IsSessionLimitExceeded
        {
            get { return ErrorId == "SessionLimitExceeded"; }
        }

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
