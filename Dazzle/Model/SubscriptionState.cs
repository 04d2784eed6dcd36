/*
 * Defines a resource's local subscription state as bit flags, the store's own view of that
 * subscription, and the levels of recommendation, with helpers that test the flags. Local states
 * can combine, as when SubscribedAppIsDisabled is added to another value, so the helpers mask bits
 * instead of comparing for equality. CanSubscribe and CanUnsubscribe are built from
 * IsLogicallySubscribed and IsATranssitionState.
 */
namespace Dazzle.Model
{
    /// <summary>The resource's subscription on this machine; SubscribedAppIsDisabled is added to another state.</summary>
    [System.Flags]
    public enum SubscriptionState
    {
        /// <summary>
        /// Zero, so no mask can detect it: it is the state with no bit set.
        /// </summary>
        Unsubscribed = 0,
        Subscribing = 1,
        Subscribed = 2,
        Unsubscribing = 4,
        SubscribeFailed = 8,
        RemovedFromProvider = 0x10,
        SubscribedAppIsDisabled = 0x100
    }

    /// <summary>The resource's subscription as the store reports it.</summary>
    public enum ServerSubscriptionState
    {
        Unknown,
        Subscribed,
        Approved,
        Pending,
        Denied,
        AuthenticationRequired,
        SubscriptionStatus_Revoked,
        /// <summary>
        /// An alias sharing the value of SubscriptionStatus_Revoked, so either name compares equal.
        /// </summary>
        Revoked = SubscriptionStatus_Revoked,
        SubscriptionStatus_Pending_Revocation
    }

    /// <summary>
    /// Names share values: DontCare and NotRecommended are 0, Recommended and Featured 1, and
    /// Required, Mandatory and ForceSubscription 2.
    /// </summary>
    public enum RecommendedMode
    {
        DontCare,
        NotRecommended = DontCare,
        Recommended,
        Featured = Recommended,
        Required,
        Mandatory = Required,
        ForceSubscription = Required
    }

    public static class SubscriptionStateUtils
    {
        /// <summary>Subscribed, or on the way to it.</summary>
        public static bool IsLogicallySubscribed(this SubscriptionState state)
        {
            // Subscribed | SubscribedAppIsDisabled (0x102) still counts, since bit 2 is set.
            return (state & (SubscriptionState.Subscribed | SubscriptionState.Subscribing)) != 0;
        }

        /// <summary>The resource is installed on this machine.</summary>
        public static bool LocallyInstalled(SubscriptionState state)
        {
            return (state & SubscriptionState.Subscribed) != 0;
        }

        /// <summary>The store no longer offers the resource.</summary>
        public static bool IsRemovedFromProvider(this SubscriptionState state)
        {
            return (state & SubscriptionState.RemovedFromProvider) != 0;
        }

        public static bool IsATranssitionState(SubscriptionState state)
        {
            return (state & (SubscriptionState.Subscribing | SubscriptionState.Unsubscribing)) != 0;
        }

        public static bool CanSubscribe(SubscriptionState state)
        {
            // Subscribing (1) is both logically subscribed and in transition, so it passes neither
            // this test nor CanUnsubscribe. SubscribeFailed (8) can subscribe, and Subscribed (2)
            // can unsubscribe.
            return !IsLogicallySubscribed(state) && !IsATranssitionState(state);
        }

        public static bool CanUnsubscribe(SubscriptionState state)
        {
            return IsLogicallySubscribed(state) && !IsATranssitionState(state);
        }
    }

    public static class ServerSubscriptionStateUtils
    {
        public static bool IsApprovedPendingDeniedOrRevoked(ServerSubscriptionState state)
        {
            // Unknown, Subscribed, AuthenticationRequired and pending revocation all give false.
            return state == ServerSubscriptionState.Approved || state == ServerSubscriptionState.Pending
                || state == ServerSubscriptionState.Denied || state == ServerSubscriptionState.Revoked;
        }
    }
}
