using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dorrorel_Core.Functions;
using Dorrorel_Core.Interfaces.Communications;
using Dorrorel_Core.Interfaces.Global;
using Serilog;

namespace ZenvoTo;

/// <summary>
/// Connection-state change event arguments.
/// </summary>
public class ConnectionStateChangedEventArgs : EventArgs
{
   /// <summary>
   /// Creates the event args.
   /// </summary>
   /// <param name="state">The new connection state.</param>
   public ConnectionStateChangedEventArgs(ConnectionState state) => State = state;

   /// <summary>
   /// The new connection state.
   /// </summary>
   public ConnectionState State { get; }
}

/// <summary>
/// Input or output label change event arguments.
/// </summary>
public class LabelChangedEventArgs : EventArgs
{
   /// <summary>
   /// Creates the event args.
   /// </summary>
   public LabelChangedEventArgs(int port, string label, bool isInput)
      {
      Port = port;
      Label = label;
      IsInput = isInput;
      }

   /// <summary>
   /// The 1-based port number.
   /// </summary>
   public int Port { get; }

   /// <summary>
   /// The new label text.
   /// </summary>
   public string Label { get; }

   /// <summary>
   /// True when this is an input (source) label, false when output (destination).
   /// </summary>
   public bool IsInput { get; }
}

/// <summary>
/// Output lock change event arguments.
/// </summary>
public class LockChangedEventArgs : EventArgs
{
   /// <summary>
   /// Creates the event args.
   /// </summary>
   public LockChangedEventArgs(int outputPort, LockStatus status)
      {
      OutputPort = outputPort;
      Status = status;
      }

   /// <summary>
   /// The 1-based output port number.
   /// </summary>
   public int OutputPort { get; }

   /// <summary>
   /// The new lock status.
   /// </summary>
   public LockStatus Status { get; }
}

/// <summary>
///  Message response event args
/// </summary>
internal class MessageResponse : EventArgs
   {
   /// <summary>
   /// Gets or sets a value indicating whether is success
   /// </summary>
   internal bool IsSuccess { get; set; }
   }

/// <summary>
/// Output route change event arguments.
/// </summary>
public class RoutingChangedEventArgs : EventArgs
{
   /// <summary>
   /// Creates the event args.
   /// </summary>
   public RoutingChangedEventArgs(int outputPort, int inputPort)
      {
      OutputPort = outputPort;
      InputPort = inputPort;
      }

   /// <summary>
   /// The 1-based output (destination) port number.
   /// </summary>
   public int OutputPort { get; }

   /// <summary>
   /// The 1-based input (source) port number now routed to the output.
   /// </summary>
   public int InputPort { get; }
}


/// <summary>
/// Driver for a Videohub router: parses its status blocks and sends its commands.
/// </summary>
public class BlackMagicDesignVideoHubDriver : IDorrorelRegistration
{
   /// <summary>
   /// Initializes a new instance of the <see cref="BlackMagicDesignVideoHubDriver"/> class
   /// </summary>
   /// <param name="communicationDriver"></param>
   public BlackMagicDesignVideoHubDriver(IDorrorelCommunication communicationDriver)
   {
      ClassLogger.Debug("[{Device}]: Constructing BlackMagic Design Video Hub Driver", this);
      _communicationDriver = communicationDriver;
      _communicationDriver.DataReceived += CommunicationDriverOnDataReceived;
      _communicationDriver.ConnectionChanged += (_, args) =>
         {
         ClassLogger.Debug(
            "[{Device}]: Connection To Communications Adapter Changed to [{ConnectionStatus}]", this,
            args.IsConnected);
         };

      _communicationDriver.StatusChanged += (_, args) =>
         {
         ClassLogger.Debug(
             "[{Device}]: Communications Adapter Type Changed to [{CommunicationsType}]", this,
            args.Status);
         switch (args.Status)
            {
            case StatusCodes.Connected:
            case StatusCodes.LoginSuccessful:
               // Login success is treated the same as a plain connection.
               ConnectionState = ConnectionState.Connected;
               break;
            case StatusCodes.LoginFailure:
            case StatusCodes.ProtocolReset:
            case StatusCodes.Timeout:
            case StatusCodes.Unreachable:
            case StatusCodes.Missing:
            case StatusCodes.NotConnected:
            case StatusCodes.Disconnecting:
               ConnectionState = ConnectionState.Disconnected;
               break;
            case StatusCodes.Connecting:
            case StatusCodes.Closed:
            // A closed or dropped link is reported as Connecting, not Disconnected.
            case StatusCodes.Disconnected:
            case StatusCodes.NotLoggedIn:
            case StatusCodes.Reconnecting:
               ConnectionState = ConnectionState.Connecting;
               break;
            default:
               // Unlisted status codes count as disconnected.
               ConnectionState = ConnectionState.Disconnected;
               break;
            }
         };
   }

   /// <summary>
   /// Raised when the transport connection state changes.
   /// </summary>
   public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

   /// <summary>
   /// Gets the state of the connection for the Device driver
   /// </summary>
   public ConnectionState ConnectionState
   {
      get => _connectionState;
      private set
      {
         // Repeated identical states raise no event.
         if (_connectionState == value)
            {
            return;
            }

         _connectionState = value;
         _classLogger.Information("[{Device}]: Connection state: {State}", this, value);
         ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(value));
      }
   }

   // written on the transport reader thread, read by other threads
   private volatile ConnectionState _connectionState;

   /// <summary>
   /// Raised whenever device information is parsed.
   /// </summary>
   public event EventHandler<DeviceInfo>? DeviceInfoUpdated;

   /// <summary>
   /// The most recently parsed device information.
   /// </summary>
   public DeviceInfo DeviceInfo => _deviceInfo;

   /// <summary>
   /// Protocol version reported by the device preamble, e.g. "2.8".
   /// </summary>
   public string ProtocolVersion { get; private set; } = string.Empty;

   private void ParseDeviceInfo(List<string> lines)
      {
      ClassLogger.Debug("[{Device}]: Device Info: Parsing block with {LineCount} lines", this, lines.Count);
      // A fresh object per block, so fields missing from this block revert to defaults rather than
      // keeping earlier values.
      DeviceInfo deviceInfo = new();
      foreach (var line in lines)
         {
         if (TryParseKeyValue(line, "Device present", out var presence))
            {
            deviceInfo.Presence = presence switch
               {
               "true" => DevicePresence.True,
               "false" => DevicePresence.False,
               "needs_update" => DevicePresence.NeedsUpdate,
               _ => DevicePresence.Unknown
               };
            }
         else if (TryParseKeyValue(line, "Model name", out var modelName))
            {
            deviceInfo.ModelName = modelName;
            }
         else if (TryParseKeyValue(line, "Friendly name", out var friendlyName))
            {
            deviceInfo.FriendlyName = friendlyName;
            }
         else if (TryParseKeyValue(line, "Unique ID", out var uniqueId))
            {
            deviceInfo.UniqueId = uniqueId;
            }
         else if (TryParseKeyValue(line, "Video inputs", out var inputs) && int.TryParse(inputs, out var inputCount))
            {
            deviceInfo.VideoInputCount = inputCount;
            }
         else if (TryParseKeyValue(line, "Video outputs", out var outputs) &&
                  int.TryParse(outputs, out var outputCount))
            {
            deviceInfo.VideoOutputCount = outputCount;
            }
         }

      // The whole object is swapped in one reference write, so readers never see a half-filled
      // instance.
      _deviceInfo = deviceInfo;
      _classLogger.Information("Device: {Model} present={Presence} inputs={In} outputs={Out}",
            deviceInfo.ModelName, deviceInfo.Presence, deviceInfo.VideoInputCount, deviceInfo.VideoOutputCount);
      DeviceInfoUpdated?.Invoke(this, deviceInfo);
      }

   /// <summary>
   /// Raised whenever an input label is updated.
   /// </summary>
   public event EventHandler<LabelChangedEventArgs>? InputLabelChanged;

   /// <summary>
   /// Raised whenever an output label is updated.
   /// </summary>
   public event EventHandler<LabelChangedEventArgs>? OutputLabelChanged;

   /// <summary>
   /// Current input (source) labels keyed by 1-based port number.
   /// </summary>
   public IReadOnlyDictionary<int, string> InputLabels => _inputLabels;

   /// <summary>
   /// Current output (destination) labels keyed by 1-based port number.
   /// </summary>
   public IReadOnlyDictionary<int, string> OutputLabels => _outputLabels;

   private void ParseInputLabels(List<string> lines)
      {
      ClassLogger.Debug("[{Device}]: Input Labels: Parsing block with {LineCount} lines", this, lines.Count);
      foreach (var line in lines)
         {
         if (!TryParsePortLabel(line, out var port, out var label))
            {
            continue;
            }

         // Entries are only added or overwritten, never removed, so ports absent from a later
         // block keep their old labels.
         _inputLabels[port] = label;
         InputLabelChanged?.Invoke(this, new LabelChangedEventArgs(port, label, true));
         }
      }

   private void ParseOutputLabels(List<string> lines)
      {
      ClassLogger.Debug("[{Device}]: Output Labels: Parsing block with {LineCount} lines", this, lines.Count);
      foreach (var line in lines)
         {
         if (!TryParsePortLabel(line, out var port, out var label))
            {
            continue;
            }

         _outputLabels[port] = label;
         OutputLabelChanged?.Invoke(this, new LabelChangedEventArgs(port, label, false));
         }
      }

   /// <summary>
   /// Raised whenever an output lock state is updated.
   /// </summary>
   public event EventHandler<LockChangedEventArgs>? OutputLockChanged;

   /// <summary>
   /// Current output lock states keyed by 1-based output port number.
   /// </summary>
   public IReadOnlyDictionary<int, LockStatus> OutputLocks => _outputLocks;

   private void ParseOutputLocks(List<string> lines)
      {
      ClassLogger.Debug("[{Device}]: Output Locks: Parsing block with {LineCount} lines", this, lines.Count);
      foreach (var line in lines)
         {
         // Split into at most two parts, so a status with spaces stays whole in the second part.
         var parts = line.Split(_separator, 2);
         if (parts.Length != 2 || !int.TryParse(parts[0], out var port))
            {
            continue;
            }

         // Any status other than "O" or "L" is read as unlocked.
         var status = parts[1].Trim() switch
            {
            "O" => LockStatus.OwnedByMe,
            "L" => LockStatus.LockedByOther,
            _ => LockStatus.Unlocked
            };
         _outputLocks[port] = status;
         OutputLockChanged?.Invoke(this, new LockChangedEventArgs(port, status));
         }
      }

   /// <summary>
   /// Raised whenever an output route changes.
   /// </summary>
   public event EventHandler<RoutingChangedEventArgs>? OutputRoutingChanged;

   /// <summary>
   /// Current output routing table keyed by 1-based output port number, value is the input port number.
   /// </summary>
   public IReadOnlyDictionary<int, int> OutputRouting => _outputRouting;

   private void ParseOutputRouting(List<string> lines)
      {
      ClassLogger.Debug("[{Device}]: Output Routing: Parsing block with {LineCount} lines", this, lines.Count);
      foreach (var line in lines)
         {
         var parts = line.Split(_separator, 2);
         // Lines whose output or input is not an integer are skipped without an event.
         if (parts.Length != 2 || !int.TryParse(parts[0], out var output) || !int.TryParse(parts[1].Trim(), out var input))
            {
            continue;
            }

         _outputRouting[output] = input;
         // The event fires for every parsed line, even when the route did not change.
         OutputRoutingChanged?.Invoke(this, new RoutingChangedEventArgs(output, input));
         }
      }

   private void ParseProtocolPreamble(List<string> lines)
      {
      ClassLogger.Debug("[{Device}]: Protocol Preamble: Parsing block with {LineCount} lines", this, lines.Count);
      foreach (var line in lines)
         {
         // Only the last "Version" line in the block is kept.
         if (TryParseKeyValue(line, "Version", out var version))
            {
            ProtocolVersion = version;
            }
         }

      _classLogger.Information("VideoHub protocol version {Version}", ProtocolVersion);
      }

   /// <summary>
   /// Sends a Force Unlock to a video output port, even when another facility
   /// owns the lock.
   /// </summary>
   /// <param name="outputPort">The output port to force unlock (1-based)</param>
   /// <returns>A Task of bool, true if the device acknowledged the unlock command</returns>
   public Task<bool> ForceUnlockOutputAsync(int outputPort)
      {
      _classLogger.Debug("[{Device}]:Sending Command: Force Unlock Output Port={Port}", this, outputPort);
      // A block is a header line, its entries, and a blank line that ends it.
      string command = $"VIDEO OUTPUT LOCKS:\n{outputPort} F\n\n";
      return SendMessageWithResponse(command);
      }

   /// <summary>
   /// Sends a Lock Output Port command, causing an output port to be locked against control from other controllers.
   /// </summary>
   /// <param name="outputPort">The output port to lock (1-based)</param>
   /// <returns>A Task of bool, true if the device acknowledged the lock command</returns>
   public Task<bool> LockOutputAsync(int outputPort)
      {
      _classLogger.Debug("[{Device}]: Sending Command: Lock Output port={Port}", this, outputPort);
      string command = $"VIDEO OUTPUT LOCKS:\n{outputPort} O\n\n";
      return SendMessageWithResponse(command);
      }

   /// <summary>
   /// Requests a Status Dump- sends the status of the switcher
   /// </summary>
   /// <returns>A Task of bool, true if the device acknowledged the status request</returns>
   /// <param name="blockHeader">The header to respond with</param>
   /// <exception cref="T:System.ArgumentNullException">Bad Block Header</exception>
   public Task<bool> RequestStatusDumpAsync(string blockHeader)
      {
      ClassLogger.Debug("[{Device}]: Sending Command: Request Status Dump for Block={BlockHeader}", this,
         blockHeader);
      // Null and empty both raise ArgumentNullException.
      if (string.IsNullOrEmpty(blockHeader))
         throw new ArgumentNullException(nameof(blockHeader));

      // Header text is flattened to one line so it cannot split the request into extra blocks.
      string command = $"{RemoveLineBreaks(blockHeader)}:\n\n";
      return SendMessageWithResponse(command);
      }

   /// <summary>
   /// Assigns a new label to an input (source) port.
   /// </summary>
   /// <param name="inputPort">The input port to label (1-based)</param>
   /// <param name="label">The new label text</param>
   /// <returns>A Task of bool, true if the device acknowledged the label change</returns>
   /// <exception cref="T:System.ArgumentNullException">Bad label text</exception>
   public Task<bool> SetInputLabelAsync(int inputPort, string label)
      {
      if (label == null)
         {
         throw new ArgumentNullException(nameof(label));
         }

      _classLogger.Debug("[{Device}]:Sending Command: Set Input Label Port={Port} Label={Label}", this, inputPort, label);
      // The label follows the port after one space; embedded line breaks become spaces so the
      // value stays on one protocol line.
      var command = $"INPUT LABELS:\n{inputPort} {RemoveLineBreaks(label)}\n\n";
      return SendMessageWithResponse(command);
      }

   /// <summary>
   /// Assigns a new label to an output (destination) port.
   /// </summary>
   /// <param name="outputPort">The output port to label (1-based)</param>
   /// <param name="label">The new label text</param>
   /// <returns>A Task of bool, true if the device acknowledged the label change</returns>
   /// <exception cref="T:System.ArgumentNullException">Bad label text</exception>
   public Task<bool> SetOutputLabelAsync(int outputPort, string label)
      {
      if (label == null)
         {
         throw new ArgumentNullException(nameof(label));
         }

      _classLogger.Debug("[{Device}]:Sending Command: Set Output Label Port={Port} Label={Label}", this, outputPort, label);
      var command = $"OUTPUT LABELS:\n{outputPort} {RemoveLineBreaks(label)}\n\n";
      return SendMessageWithResponse(command);
      }

   /// <summary>
   /// Changes the route on an output port, calling Set crosspoint
   /// </summary>
   /// <param name="outputPort">The output port number to enact the route change (1-based)</param>
   /// <param name="inputPort">The input port number wired to the output port (1-based)</param>
   /// <returns>true if the route change was acknowledged by the device</returns>
   public Task<bool> SetRouteAsync(int outputPort, int inputPort)
      {
      _classLogger.Debug("[{Device}]:Sending Command: Set Route Output={Output} Input={Input}", this, outputPort, inputPort);
      var command = $"VIDEO OUTPUT ROUTING:\n{outputPort} {inputPort}\n\n";
      return SendMessageWithResponse(command);
      }

   /// <summary>
   /// Unlocks an output port
   /// </summary>
   /// <param name="outputPort">The port number to unlock (1-based)</param>
   /// <returns>A Task of bool, true if the device acknowledged the unlock command</returns>
   public Task<bool> UnlockOutputAsync(int outputPort)
      {
      _classLogger.Debug("[{Device}]:Sending Command: Unlock Output port={Port}", this, outputPort);
      string command = $"VIDEO OUTPUT LOCKS:\n{outputPort} U\n\n";
      return SendMessageWithResponse(command);
      }

   // line breaks end a protocol line, so they must not appear inside a command value
   private static string RemoveLineBreaks(string text)
      {
      // Each break becomes one space, so "A\r\nB" becomes "A  B" with two spaces.
      return text.Replace("\r", " ").Replace("\n", " ");
      }

   // A line is a key/value field when it matches 'Key: value'
   private static bool TryParseKeyValue(string line, string key, out string value)
      {
      var prefix = key + ": ";
      // Key matching ignores case but needs exactly one space after the colon.
      if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
         {
         value = line.Substring(prefix.Length);
         return true;
         }

      value = string.Empty;
      return false;
      }

   // A line is a port/label (or port/status) field when it matches 'N text'
   private static bool TryParsePortLabel(string line, out int port, out string label)
      {
      var spaceIndex = line.IndexOf(' ');
      // Needs a non-empty number before the first space; "12 Cam 1" gives port 12, label "Cam 1".
      if (spaceIndex > 0 && int.TryParse(line.Substring(0, spaceIndex), out port))
         {
         label = line.Substring(spaceIndex + 1);
         return true;
         }

      port = -1;
      label = string.Empty;
      return false;
      }

   private const string ACK_TOKEN = "ACK"; // the device response for a successful call
   private const string NACK_TOKEN = "NAK"; // the device response for a bad call
   private const ushort WAIT_BETWEEN_MESSAGES = 50; // number of milliseconds to wait between consecutive messages

   private static readonly char[] _separator = [' '];
   private readonly IDorrorelCommunication _communicationDriver;
   private readonly List<string> _currentBlockLines = [];
   private string? _currentHeader; // header of the block being parsed
   private CancellationTokenSource _cancelActivities = new();
   private bool _registered;

   #region Device State

   // The parsed state is written on the transport reader thread and read by
   // views on the UI thread, so concurrent collections are used throughout
   private volatile DeviceInfo _deviceInfo = new();
   private readonly ConcurrentDictionary<int, string> _inputLabels = new();
   private readonly ConcurrentDictionary<int, string> _outputLabels = new();
   private readonly ConcurrentDictionary<int, LockStatus> _outputLocks = new();
   private readonly ConcurrentDictionary<int, int> _outputRouting = new();

   #endregion

   #region functions for parsing responses

   // dispatches a complete block to its parser; unknown blocks are ignored
   private void ParseBlock(string header, List<string> lines)
      {
      switch (header)
         {
         case "PROTOCOL PREAMBLE":
            ParseProtocolPreamble(lines);
            break;
         case "VIDEOHUB DEVICE":
            ParseDeviceInfo(lines);
            break;
         case "INPUT LABELS":
            ParseInputLabels(lines);
            break;
         case "OUTPUT LABELS":
            ParseOutputLabels(lines);
            break;
         case "VIDEO OUTPUT LOCKS":
            ParseOutputLocks(lines);
            break;
         case "VIDEO OUTPUT ROUTING":
            ParseOutputRouting(lines);
            break;
         }
      }

   #region Implementation of IDorrorelRegistration

   /// <summary>
   /// Implements the IDorrorelDriver Register functions
   /// </summary>
   public void Register()
      {
      if (_registered)
         return;
      _registered = true;
      // A fresh source is needed because the one cancelled by Unregister stays cancelled.
      _cancelActivities = new CancellationTokenSource();
      ClassLogger.Debug("[{Device}]: Registering BlackMagic Design Video Hub", this);
      _communicationDriver.Connect();
      }

   /// <summary>
   /// Implements the IDorrorelRegistration Unregister function
   /// </summary>
   public void Unregister()
      {
      _registered = false;
      ClassLogger.Debug("[{Device}]: Unregistering BlackMagic Design Video Hub. Commands Waiting {Number}", this,
         _messageInProgress.CurrentCount);
      _communicationDriver.Disconnect();
      // Cancel runs after _registered is cleared, so waiting senders see cancellation and exit as
      // unregistered.
      _cancelActivities.Cancel();
      }

   #endregion

   /// <summary>
   /// Implements the ToString override for this BlackMagic Design Video Hub Driver class
   /// </summary>
   public override string ToString()
   {
      // Empty until a device block with a friendly name has been parsed.
      return _deviceInfo.FriendlyName;
   }

   #endregion

   #region Implementation of IDorrorelClass

   /// <summary>
   /// The current class logger for this IDorrorelClass
   /// </summary>
   public ILogger ClassLogger
   {
      get => _classLogger;
      // Re-tags the supplied logger with this class as its source context.
      set => _classLogger = value.ForContext<BlackMagicDesignVideoHubDriver>();
   }

   #endregion

   private ILogger _classLogger = Log.Logger.ForContext<BlackMagicDesignVideoHubDriver>();

   #region Transport receive handling

   private event EventHandler<MessageResponse>? ResponseReceived;
   private readonly ThreadSafeStringBuilder _buffer = new();
   private readonly object _receiveProcessLock = new();

   /// <summary>
   /// Handles data received from the communications adapter
   /// </summary>
   /// <param name="sender">needed in event chains</param>
   /// <param name="dataReceived"> data object</param>
   private void CommunicationDriverOnDataReceived(object sender, DataReceivedEventArgs dataReceived)
      {
      ClassLogger.Debug("[{Device}]: Received [{MessageLength}] bytes", this, dataReceived.String.Length);
      ClassLogger.Verbose("[{Device}]: R: -->[{MessageToProcess}]", this,
         TextFunctions.ByteArrayToMixAscii(dataReceived.ByteArray));
      _buffer.Append(dataReceived.String);
      // Appends happen outside this lock, so a chunk can arrive while lines are being cut; the
      // loop only consumes up to the last newline and leaves a partial line buffered for the next
      // call.
      lock (_receiveProcessLock)
         {
         while (_buffer.Length > 0)
            {
            var bufferString = _buffer.ToString();
            // Only '\n' splits lines; a trailing '\r' is removed by the Trim below, so both LF and
            // CRLF endings parse the same.
            var lineEnd = bufferString.IndexOf('\n');
            if (lineEnd < 0)
               break;

            var line = bufferString.Substring(0, lineEnd).Trim();
            // Removes the line plus its newline, e.g. "ACK\n" at the front drops 4 characters.
            _buffer.Remove(0, lineEnd + 1);
            ClassLogger.Verbose("[{Device}]: Processing line: [{Line}]", this, line);

            // Checked before block parsing, so an ACK or NAK line also discards any half-collected
            // block rather than dispatching it.
            if (line == ACK_TOKEN)
               {
               ClassLogger.Verbose("[{Device}]: Received ACK", this);
               _currentHeader = null;
               _currentBlockLines.Clear();
               // Only the sender currently waiting is subscribed, so an unsolicited response with
               // no waiter is dropped.
               ResponseReceived?.Invoke(this, new MessageResponse { IsSuccess = true });
               continue;
               }

            if (line == NACK_TOKEN)
               {
               ClassLogger.Warning("[{Device}]: Received NACK or BUSY response]", this);
               _currentHeader = null;
               _currentBlockLines.Clear();
               ResponseReceived?.Invoke(this, new MessageResponse { IsSuccess = false });
               continue;
               }

            // A blank line outside a block is ignored, so the blank line ending a command echo or
            // response does nothing.
            if (line.Length == 0)
               {
               // a blank line ends the current block
               if (_currentHeader is not null)
                  {
                  ParseBlock(_currentHeader, _currentBlockLines);
                  _currentHeader = null;
                  _currentBlockLines.Clear();
                  }

               continue;
               }

            // A header is only recognised when no block is open; a line ending in ':' inside a
            // block is kept as data.
            if (_currentHeader is null && line.EndsWith(":"))
               {
               _currentHeader = line.Substring(0, line.Length - 1);
               ClassLogger.Verbose("[{Device}]: Detected block header: [{Header}]", this, _currentHeader);
               continue;
               }

            // Lines before any header are dropped.
            if (_currentHeader is not null)
               {
               _currentBlockLines.Add(line);
               }
            }
         }
      }

   /// <summary>
   /// Returns false without sending when unregistered, cancelled, on send error, timeout or NAK;
   /// true only after an ACK and the settling delay.
   /// </summary>
   private async Task<bool> SendMessageWithResponse(string message, int responseTimeout = 10000)
      {
      if (!_registered)
         {
         ClassLogger.Warning("[{Device}]: Not Connected. Message: [{Message}] not sent", this, message);
         return false;
         }

      try
         {
         // wait turn
         await _messageInProgress.WaitAsync(_cancelActivities.Token);
         }
      catch (OperationCanceledException)
         {
         ClassLogger.Warning("[{Device}]: Operation Cancelled: [{Message}] not sent", this, message);
         return false;
         }

      try
         {
         // the TaskCompletionSource unblocks when the device responds with either a success or failed message
         // The token here is passed as the state object, not as a cancellation token, so
         // cancellation does not complete this task.
         TaskCompletionSource<bool> getMessageTask = new(_cancelActivities.Token);

         // this TaskCompletionSource will unblock if the timeout cancellation is reached
         using CancellationTokenSource timeoutToken = new(responseTimeout);
         TaskCompletionSource<bool> timeout = new();
         _ = timeoutToken.Token.Register(() => timeout.SetResult(true));

         // registers this task against the response event
         ResponseReceived += OnResponseReceived;

         var messageTask = getMessageTask.Task;
         try
            {
            ClassLogger.Debug("[{Device}]: Sending [{MessageLength}] bytes", this, message.Length);
            ClassLogger.Verbose("[{Device}]: S: -->[{MessageToProcess}]", this,
               TextFunctions.ByteArrayToMixAscii(Encoding.ASCII.GetBytes(message)));
            await _communicationDriver.SendAsync(message);
            }
         catch (Exception e)
            {
            ResponseReceived -= OnResponseReceived;
            if (_cancelActivities.IsCancellationRequested)
               {
               return false;
               }

            ClassLogger.Debug("[{Device}]: Error while sending message {Error}", this, e.Message);
            return false;
            }

         // block here until the function is either successful, the full timeout has elapsed, or the transport is cancelled
         Task<bool> completedTask = await Task.WhenAny(messageTask, timeout.Task);
         // A wait that ends without a response leaves no handler behind to take a later one.
         ResponseReceived -= OnResponseReceived;
         // An Unregister during the wait makes the call fail even if the device already
         // acknowledged.
         if (!_registered)
            {
            return false;
            }

         if (completedTask == timeout.Task)
            {
            ClassLogger.Warning("[{Device}] Timed Out waiting for response on message {Message}", this, message);
            // After a timeout any partial input is discarded so a stale fragment cannot merge with
            // the next response.
            lock (_receiveProcessLock)
               {
               _buffer.Clear();
               }

            return false;
            }

         if (messageTask.Result == false)
            {
            ClassLogger.Warning("[{Device}]: Bad Command was sent", this);
            return false;
            }

         // allow the device a moment to register the change before the next command
         try
            {
            // With WAIT_BETWEEN_MESSAGES at 50, back-to-back commands are spaced at least 50 ms
            // after each acknowledgement.
            await Task.Delay(WAIT_BETWEEN_MESSAGES, _cancelActivities.Token);
            }
         catch (OperationCanceledException)
            {
            return false;
            }

         return true;

         // this event is for the success/failed response message from the device
         // the response will unblock the above Task if the response shows a success
         void OnResponseReceived(object? _, MessageResponse response)
            {
            ClassLogger.Verbose("[{Device}]: Received response for message {Message}. Response: {Response}",
               this, message, response.IsSuccess ? ACK_TOKEN : "NACK");
            // TrySetResult is used because a duplicate response after completion must not throw.
            _ = getMessageTask.TrySetResult(response.IsSuccess);
            // The handler unsubscribes itself, so each wait consumes exactly one response.
            ResponseReceived -= OnResponseReceived;
            }
         }
      finally
         {
         // Released on every path after the wait succeeded, including early returns, so a failed
         // command never blocks later ones.
         _messageInProgress.Release();
         }
      }

   // only one message in the device is handled at a time
   private readonly SemaphoreSlim _messageInProgress = new(1, 1);

   #endregion

   #region Send Messages

   /// <summary>
   /// Handles fire and forget send messages
   /// </summary>
   /// <param name="message">The message to send to the device</param>
   private void SendMessage(string message)
      {
      // The result and any failure are discarded; callers that need the outcome must use
      // SendMessageWithResponse.
      _ = Task.Run(async () => await SendMessageWithResponse(message)); // fire and forget 
      }

   #endregion #### END ####               Send Messages
   }

internal class ThreadSafeStringBuilder
   {
   private readonly StringBuilder _stringBuilder = new();
   private readonly object _lockObject = new();

   public void AppendLine(string value)
      {
      lock (_lockObject)
         {
         _ = _stringBuilder.AppendLine(value);
         }
      }

   public void Append(string value)
      {
      lock (_lockObject)
         {
         _ = _stringBuilder.Append(value);
         }
      }

   public ThreadSafeStringBuilder Remove(int startIndex, int length)
      {
      lock (_lockObject)
         {
         _ = _stringBuilder.Remove(startIndex, length);
         return this;
         }
      }

   public void Clear()
      {
      lock (_lockObject)
         {
         _ = _stringBuilder.Clear();
         }
      }

   public int Length
      {
      get
         {
         lock (_lockObject)
            {
            return _stringBuilder.Length;
            }
         }
      set
         {
         lock (_lockObject)
            {
            _stringBuilder.Length = value;
            }
         }
      }

   public override string ToString()
      {
      lock (_lockObject)
         {
         return _stringBuilder.ToString();
         }
      }
   }

/// <summary>
/// Instance information block reported by the device.
/// </summary>
public class DeviceInfo
{
   /// <summary>
   /// Device presence as reported by the Videohub.
   /// </summary>
   public DevicePresence Presence { get; set; }

   /// <summary>
   /// Model name, e.g. "Blackmagic Smart Videohub 12x12".
   /// </summary>
   public string ModelName { get; set; } = string.Empty;

   /// <summary>
   /// User assigned name of the device.
   /// </summary>
   public string FriendlyName { get; set; } = string.Empty;

   /// <summary>
   /// Device unique identifier.
   /// </summary>
   public string UniqueId { get; set; } = string.Empty;

   /// <summary>
   /// Number of video input (source) ports on the device.
   /// </summary>
   public int VideoInputCount { get; set; }

   /// <summary>
   /// Number of video output (destination) ports on the device.
   /// </summary>
   public int VideoOutputCount { get; set; }
}
