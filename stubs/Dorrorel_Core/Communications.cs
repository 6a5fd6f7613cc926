// Stands in for the maker's Dorrorel_Core framework, which no registry serves: only the members the driver uses.
using System;
using System.Threading.Tasks;

namespace Dorrorel_Core.Interfaces.Communications;

/// <summary>
/// Status of a communication driver's link.
/// </summary>
public enum StatusCodes
{
   Connected,
   LoginSuccessful,
   LoginFailure,
   ProtocolReset,
   Timeout,
   Unreachable,
   Missing,
   NotConnected,
   Disconnecting,
   Connecting,
   Closed,
   Disconnected,
   NotLoggedIn,
   Reconnecting
}

/// <summary>
/// Data received on the link.
/// </summary>
public class DataReceivedEventArgs : EventArgs
{
   /// <summary>
   /// Creates the event args.
   /// </summary>
   public DataReceivedEventArgs(string text, byte[] byteArray)
      {
      String = text;
      ByteArray = byteArray;
      }

   /// <summary>
   /// The received data as text.
   /// </summary>
   public string String { get; }

   /// <summary>
   /// The received data as bytes.
   /// </summary>
   public byte[] ByteArray { get; }
}

/// <summary>
/// Connection change event arguments.
/// </summary>
public class ConnectionChangedEventArgs : EventArgs
{
   /// <summary>
   /// Creates the event args.
   /// </summary>
   public ConnectionChangedEventArgs(bool isConnected) => IsConnected = isConnected;

   /// <summary>
   /// True when the link is connected.
   /// </summary>
   public bool IsConnected { get; }
}

/// <summary>
/// Status change event arguments.
/// </summary>
public class StatusChangedEventArgs : EventArgs
{
   /// <summary>
   /// Creates the event args.
   /// </summary>
   public StatusChangedEventArgs(StatusCodes status) => Status = status;

   /// <summary>
   /// The new status.
   /// </summary>
   public StatusCodes Status { get; }
}

/// <summary>
/// A communication driver: the transport that a device driver talks through.
/// </summary>
public interface IDorrorelCommunication
{
   /// <summary>
   /// Raised when data is received.
   /// </summary>
   event EventHandler<DataReceivedEventArgs> DataReceived;

   /// <summary>
   /// Raised when the link connects or disconnects.
   /// </summary>
   event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

   /// <summary>
   /// Raised when the link's status changes.
   /// </summary>
   event EventHandler<StatusChangedEventArgs> StatusChanged;

   /// <summary>
   /// Opens the link.
   /// </summary>
   void Connect();

   /// <summary>
   /// Closes the link.
   /// </summary>
   void Disconnect();

   /// <summary>
   /// Sends text on the link.
   /// </summary>
   Task SendAsync(string text);
}
