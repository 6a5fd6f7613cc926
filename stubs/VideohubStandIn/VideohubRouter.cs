// A plain stand-in for the Videohub router, which is a device: it plays the router's side of the text
// protocol behind IDorrorelCommunication, keeping labels, routes and locks in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dorrorel_Core.Interfaces.Communications;

namespace VideohubStandIn;

/// <summary>
/// Plays a router with the given numbers of inputs and outputs, ports numbered from 1.
/// </summary>
public class VideohubRouter : IDorrorelCommunication
{
   private const string INPUT_LABELS = "INPUT LABELS";
   private const string OUTPUT_LABELS = "OUTPUT LABELS";
   private const string LOCKS = "VIDEO OUTPUT LOCKS";
   private const string ROUTING = "VIDEO OUTPUT ROUTING";

   private static readonly string[] _headers = ["PROTOCOL PREAMBLE", "VIDEOHUB DEVICE", INPUT_LABELS, OUTPUT_LABELS, LOCKS, ROUTING];

   // the value of each port by block header, indexed by port number (index 0 unused)
   private readonly Dictionary<string, string[]> _ports = [];
   private readonly int _inputs;
   private readonly int _outputs;
   private bool _connected;

   /// <summary>
   /// Creates the router: output n routed to input n, the last output locked by another panel.
   /// </summary>
   public VideohubRouter(int inputs, int outputs)
      {
      _inputs = inputs;
      _outputs = outputs;
      _ports[INPUT_LABELS] = Enumerable.Range(0, inputs + 1).Select(port => $"Input {port}").ToArray();
      _ports[OUTPUT_LABELS] = Enumerable.Range(0, outputs + 1).Select(port => $"Output {port}").ToArray();
      _ports[LOCKS] = Enumerable.Range(0, outputs + 1).Select(port => port == outputs ? "L" : "U").ToArray();
      _ports[ROUTING] = Enumerable.Range(0, outputs + 1).Select(port => $"{port}").ToArray();
      }

   /// <inheritdoc />
   public event EventHandler<DataReceivedEventArgs>? DataReceived;

   /// <inheritdoc />
   public event EventHandler<ConnectionChangedEventArgs>? ConnectionChanged;

   /// <inheritdoc />
   public event EventHandler<StatusChangedEventArgs>? StatusChanged;

   /// <summary>
   /// Connects and sends the status dump, as the router does to a new client.
   /// </summary>
   public void Connect()
      {
      StatusChanged?.Invoke(this, new StatusChangedEventArgs(StatusCodes.Connecting));
      _connected = true;
      StatusChanged?.Invoke(this, new StatusChangedEventArgs(StatusCodes.Connected));
      ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs(true));
      Receive(string.Concat(_headers.Select(header => Block(header))));
      }

   /// <inheritdoc />
   public void Disconnect()
      {
      _connected = false;
      StatusChanged?.Invoke(this, new StatusChangedEventArgs(StatusCodes.Disconnecting));
      ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs(false));
      }

   /// <summary>
   /// Answers a block: a header alone with ACK and the whole block, a block with lines by applying them
   /// and answering ACK and the changed lines, anything it refuses with NAK.
   /// </summary>
   public Task SendAsync(string text)
      {
      if (!_connected)
         {
         throw new InvalidOperationException("The link to the router is closed.");
         }

      var lines = text.Replace("\r", string.Empty).Split('\n');
      var header = lines[0].TrimEnd(':');
      var entries = lines.Skip(1).TakeWhile(line => line.Length > 0).Select(line => line.Split([' '], 2)).ToList();
      if (!lines[0].EndsWith(":") || !_headers.Contains(header) || !entries.All(entry => IsAllowed(header, entry)))
         {
         Receive("NAK\n\n");
         return Task.CompletedTask;
         }

      foreach (var entry in entries)
         {
         // a forced unlock leaves the output unlocked
         _ports[header][int.Parse(entry[0])] = entry[1] == "F" ? "U" : entry[1];
         }

      Receive("ACK\n\n" + Block(header, entries.Count == 0 ? null : entries.Select(entry => int.Parse(entry[0])).Distinct()));
      return Task.CompletedTask;
      }

   // a change needs a port in range, a route an input in range, and a route or lock an output no other panel holds
   private bool IsAllowed(string header, string[] entry)
      {
      if (entry.Length != 2 || !_ports.TryGetValue(header, out var values) || !int.TryParse(entry[0], out var port) ||
          port < 1 || port >= values.Length)
         {
         return false;
         }

      var heldByOther = _ports[LOCKS].ElementAtOrDefault(port) == "L";
      return header switch
         {
         ROUTING => !heldByOther && int.TryParse(entry[1], out var input) && input >= 1 && input <= _inputs,
         LOCKS => entry[1] == "F" || (entry[1] is "O" or "U" && !heldByOther),
         _ => true
         };
      }

   // the block's header line, its lines (all ports, or those given) and the blank line that ends it
   private string Block(string header, IEnumerable<int>? ports = null)
      {
      var lines = header switch
         {
         "PROTOCOL PREAMBLE" => ["Version: 2.8"],
         "VIDEOHUB DEVICE" =>
            [
            "Device present: true", $"Model name: Router Stand-In {_inputs}x{_outputs}", "Friendly name: Stand-In Router",
            "Unique ID: 0000000000AB", $"Video inputs: {_inputs}", $"Video outputs: {_outputs}"
            ],
         _ => (ports ?? Enumerable.Range(1, _ports[header].Length - 1)).Select(port => $"{port} {_ports[header][port]}")
         };
      return $"{header}:\n" + string.Concat(lines.Select(line => line + "\n")) + "\n";
      }

   private void Receive(string text) =>
      DataReceived?.Invoke(this, new DataReceivedEventArgs(text, Encoding.ASCII.GetBytes(text)));
}
