/*
 * Fakes the transport for the driver tests: each send is recorded in Sent and answered
 * synchronously, inside SendAsync, with the current Reply text. Receive and Raise let a test push
 * text or status codes.
 */
using System.Text;
using Dorrorel_Core.Interfaces.Communications;

namespace ZenvoTo.Tests;

/// <summary>
/// A transport that records what the driver sends, answers each send with <see cref="Reply"/> and hands the driver text.
/// </summary>
internal class FakeCommunication : IDorrorelCommunication
{
   public event EventHandler<DataReceivedEventArgs>? DataReceived;

   /// <summary>
   /// Handlers are dropped, so this event is never raised.
   /// </summary>
   public event EventHandler<ConnectionChangedEventArgs>? ConnectionChanged { add { } remove { } }

   public event EventHandler<StatusChangedEventArgs>? StatusChanged;

   public int Connects { get; private set; }

   public int Disconnects { get; private set; }

   public List<string> Sent { get; } = [];

   public string Reply { get; set; } = "ACK\n\n";

   /// <summary>
   /// Only counts; it raises no status or data.
   /// </summary>
   public void Connect() => Connects++;

   public void Disconnect() => Disconnects++;

   public Task SendAsync(string text)
      {
      Sent.Add(text);
      Receive(Reply);
      return Task.CompletedTask;
      }

   public void Receive(string text) =>
      DataReceived?.Invoke(this, new DataReceivedEventArgs(text, Encoding.ASCII.GetBytes(text)));

   public void Raise(StatusCodes status) => StatusChanged?.Invoke(this, new StatusChangedEventArgs(status));
}
