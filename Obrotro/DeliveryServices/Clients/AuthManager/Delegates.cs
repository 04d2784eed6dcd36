/*
 * Declares the handler signature for user interface status change events.
 */
namespace Obrotro.DeliveryServices.Clients.AuthManager
{
    using System;

    public delegate void UIStatusChangeDelegate(Object sender, UIStatusEventArgs eventArgs);
}
