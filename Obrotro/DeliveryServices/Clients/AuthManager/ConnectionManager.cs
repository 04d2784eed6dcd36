/*
 * Static entry points for the SDK's process-wide lifetime. Initialize is called at process start,
 * connections are created through CreateConnection, and Uninitialize, according to its own
 * summary, must be the last call. GetApiLevel reports a number that clients compare to decide how
 * they can share one process.
 */
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
  /// <summary>
  /// This class is used to create and destroy connections with the authmanager runtime to perform various authentication
  /// operations.
  /// </summary>
  public class ConnectionManager
  {
    /// <summary>
    /// This is required to be called during the client process startup time in order to initialize the authentication manager SDK, create necessary structures.
    /// </summary>
    public static void Initialize()
    {
      // Only forwards the native result to ThrowOnFailure; nothing in this class records whether
      // initialisation has already happened.
      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_Initialize());

    }

    /// <summary>
    /// This function frees all the memory allocated by Initialize function.
    /// No other call can be made after this call.
    /// Depending upon the programming language, this is required to be called during a client process destroy time in order to free up all the structures that
    /// were created during the Initialize time.
    /// </summary>
    public static void Uninitialize()
    {
      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_Uninitialize());
    }

    /// <summary>
    /// This method is used to create and connect to the Authentication SDK runtime before creating any request context.
    /// </summary>
    /// <param name="name">
    /// This is the name of the client and is the same that is supposed to be entered in the enterprise registry under the client name key.
    /// </param>
    /// <returns>
    /// This is the connection object that clients can use to create request context from.
    /// </returns>
    /// <exception cref="ConnectionException">
    /// Thrown if a connection cannot be established.
    /// </exception>
    public static Connection CreateConnection(string name)
    {
      // ConnectionException is rethrown with throw, which keeps its stack and reason. Any other
      // exception, including an AuthManagerException that is not a ConnectionException, is
      // replaced by ConnectionException with Unexpected and its detail is lost.
      try
      {
        return new Connection(name);
      }
      catch (ConnectionException)
      {
        throw;
      }
      catch
      {
        throw new ConnectionException(ConnectionResult.Unexpected);
      }
    }

    /// <returns>clients should use this so they can interoperate in the same process space. The integer represents a significant API change to the AuthMAnager which turns them from independent processes to in-host process collaborating </returns>
    public static uint GetApiLevel()
    {
      uint apiLevel = 0;

      // Returns the level only if the native call succeeds.
      AuthManagerException.ThrowOnFailure(
        ObrotroAuthManagerSDK.ObrotroAuthManager_GetApiLevel(out apiLevel));

      return apiLevel;
    }

 
  }
}
