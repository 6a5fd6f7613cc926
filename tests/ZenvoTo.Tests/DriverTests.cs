/*
 * Checks the Videohub driver against a scripted transport: each test registers a fresh driver on a
 * FakeCommunication, then feeds it received text or status codes, or awaits a command and inspects
 * what was sent. The tests cover connection state, parsing of status-dump blocks into labels,
 * locks, routes and device info, and the exact text each command sends. They also cover
 * acknowledgement by ACK or NAK, and input split across chunks or holding stray or malformed
 * lines.
 */
using Dorrorel_Core.Interfaces.Communications;
using Xunit;

namespace ZenvoTo.Tests;

public class DriverTests
{
   private const string StatusDump = "PROTOCOL PREAMBLE:\nVersion: 2.8\n\n" +
      "VIDEOHUB DEVICE:\nDevice present: true\nModel name: Router 12x12\nFriendly name: Studio\nUnique ID: 7C2E0D\n" +
      "Video inputs: 12\nVideo outputs: 12\n\n" +
      "INPUT LABELS:\n1 Cam 1\n\nOUTPUT LABELS:\n1 Monitor\n\nVIDEO OUTPUT LOCKS:\n1 O\n\nVIDEO OUTPUT ROUTING:\n1 3\n\n";

   private readonly FakeCommunication _transport = new();
   private readonly BlackMagicDesignVideoHubDriver _driver;

   /// <summary>
   /// xUnit builds a new instance for each test, so every test starts with a freshly registered
   /// driver and an empty send list.
   /// </summary>
   public DriverTests()
      {
      _driver = new BlackMagicDesignVideoHubDriver(_transport);
      _driver.Register();
      }

   [Fact]
   public void RegisterConnectsOnceAndStatusCodesSetConnectionState()
      {
      var states = new List<ConnectionState>();
      _driver.ConnectionStateChanged += (_, args) => states.Add(args.State);
      // A second Register must not connect again; the count below stays at one.
      _driver.Register();
      // Four codes give three state events, so not every code changes the state.
      foreach (var status in new[] { StatusCodes.LoginSuccessful, StatusCodes.Connected, StatusCodes.Disconnected, StatusCodes.Disconnecting })
         {
         _transport.Raise(status);
         }

      Assert.Equal(1, _transport.Connects);
      Assert.Equal([ConnectionState.Connected, ConnectionState.Connecting, ConnectionState.Disconnected], states);
      }

   [Fact]
   public async Task UnregisterDisconnectsAndCommandsAfterItSendNothing()
      {
      _driver.Unregister();

      Assert.Equal(1, _transport.Disconnects);
      // After Unregister a command returns false without reaching the transport.
      Assert.False(await _driver.SetRouteAsync(1, 2));
      Assert.Empty(_transport.Sent);
      }

   [Fact]
   public void StatusDumpGivesDeviceStateWithItsEvents()
      {
      var events = new List<string>();
      _driver.DeviceInfoUpdated += (_, info) => events.Add($"device {info.ModelName}");
      _driver.InputLabelChanged += (_, args) => events.Add($"input {args.Port} {args.Label} {args.IsInput}");
      _driver.OutputLabelChanged += (_, args) => events.Add($"output {args.Port} {args.Label} {args.IsInput}");
      _driver.OutputLockChanged += (_, args) => events.Add($"lock {args.OutputPort} {args.Status}");
      _driver.OutputRoutingChanged += (_, args) => events.Add($"route {args.OutputPort} {args.InputPort}");

      _transport.Receive(StatusDump);

      var info = _driver.DeviceInfo;
      Assert.Equal("2.8", _driver.ProtocolVersion);
      Assert.Equal((DevicePresence.True, "Router 12x12", "7C2E0D", 12, 12),
         (info.Presence, info.ModelName, info.UniqueId, info.VideoInputCount, info.VideoOutputCount));
      Assert.Equal("Studio", _driver.ToString());
      Assert.Equal("Cam 1", _driver.InputLabels[1]);
      Assert.Equal("Monitor", _driver.OutputLabels[1]);
      Assert.Equal(LockStatus.OwnedByMe, _driver.OutputLocks[1]);
      Assert.Equal(3, _driver.OutputRouting[1]);
      // Events come in block order, one per entry, and label events say whether the port is an
      // input.
      Assert.Equal(["device Router 12x12", "input 1 Cam 1 True", "output 1 Monitor False", "lock 1 OwnedByMe", "route 1 3"], events);
      }

   [Fact]
   public async Task CommandsSendTheirBlockAndReturnTrueOnAck()
      {
      // The fake replies ACK to every send, so each call should return true.
      bool[] acknowledged =
      [
         await _driver.SetRouteAsync(2, 5),
         await _driver.SetInputLabelAsync(1, "Cam 1"),
         await _driver.SetOutputLabelAsync(2, "Monitor"),
         await _driver.LockOutputAsync(3),
         await _driver.UnlockOutputAsync(3),
         await _driver.ForceUnlockOutputAsync(4),
         await _driver.RequestStatusDumpAsync("OUTPUT LABELS")
      ];

      Assert.All(acknowledged, Assert.True);
      // A status-dump request is the header line alone followed by the blank line; a forced unlock
      // sends F.
      Assert.Equal(
         [
            "VIDEO OUTPUT ROUTING:\n2 5\n\n", "INPUT LABELS:\n1 Cam 1\n\n", "OUTPUT LABELS:\n2 Monitor\n\n",
            "VIDEO OUTPUT LOCKS:\n3 O\n\n", "VIDEO OUTPUT LOCKS:\n3 U\n\n", "VIDEO OUTPUT LOCKS:\n4 F\n\n", "OUTPUT LABELS:\n\n"
         ],
         _transport.Sent);
      }

   [Theory]
   [InlineData("\n")]
   [InlineData("\r\n")]
   public void TextInChunksThatSplitLinesParses(string newLine)
      {
      var text = $"INPUT LABELS:{newLine}1 Cam 1{newLine}2 Cam 2{newLine}{newLine}";
      // Five-character chunks split the header and the label lines across several receives, so the
      // driver has to buffer partial lines until a block ends.
      foreach (var chunk in text.Chunk(5))
         {
         _transport.Receive(new string(chunk));
         }

      Assert.Equal(new Dictionary<int, string> { [1] = "Cam 1", [2] = "Cam 2" }, _driver.InputLabels);
      }

   [Theory]
   [InlineData("true", DevicePresence.True)]
   [InlineData("false", DevicePresence.False)]
   [InlineData("needs_update", DevicePresence.NeedsUpdate)]
   [InlineData("maybe", DevicePresence.Unknown)]
   public void DevicePresenceIsRead(string presence, DevicePresence expected)
      {
      // Any value other than true, false or needs_update reads as Unknown.
      _transport.Receive($"VIDEOHUB DEVICE:\nDevice present: {presence}\n\n");

      Assert.Equal(expected, _driver.DeviceInfo.Presence);
      }

   [Theory]
   [InlineData("O", LockStatus.OwnedByMe)]
   [InlineData("L", LockStatus.LockedByOther)]
   [InlineData("U", LockStatus.Unlocked)]
   public void LockStatusIsRead(string status, LockStatus expected)
      {
      _transport.Receive($"VIDEO OUTPUT LOCKS:\n4 {status}\n\n");

      Assert.Equal(expected, _driver.OutputLocks[4]);
      }

   [Fact]
   public void StrayLinesUnknownBlocksAndMalformedRoutesAreIgnored()
      {
      var routes = 0;
      _driver.OutputRoutingChanged += (_, _) => routes++;

      // The line before any header, the unknown CONFIGURATION block and the non-numeric route are
      // all dropped; the unknown block's line must not land in output labels.
      _transport.Receive("1 Stray\nINPUT LABELS:\n2 Cam\n\nCONFIGURATION:\n1 Other\n\nVIDEO OUTPUT ROUTING:\n1 x\n2 4\n\n");

      Assert.Equal([2], _driver.InputLabels.Keys);
      Assert.Empty(_driver.OutputLabels);
      Assert.Equal(new Dictionary<int, int> { [2] = 4 }, _driver.OutputRouting);
      Assert.Equal(1, routes);
      }

   [Fact]
   public async Task NakGivesFalse()
      {
      // Every later send is answered with NAK instead of ACK.
      _transport.Reply = "NAK\n\n";

      Assert.False(await _driver.SetRouteAsync(1, 2));
      }

   [Fact]
   public async Task LabelsHoldingAckOrNakStayLabelsAndAnswerNoCommand()
      {
      // TRACK and SNAKE contain ACK and NAK; only the NAK line after the block answers the
      // command, and the labels are kept whole.
      _transport.Reply = "INPUT LABELS:\n1 TRACK CAM\n2 SNAKE CAM\n\nNAK\n\n";

      Assert.False(await _driver.SetRouteAsync(1, 2));
      Assert.Equal(new Dictionary<int, string> { [1] = "TRACK CAM", [2] = "SNAKE CAM" }, _driver.InputLabels);
      }

   [Fact]
   public async Task LineBreaksInALabelBecomeSpaces()
      {
      // Each of CR and LF becomes a space, so the label goes out with two spaces.
      await _driver.SetOutputLabelAsync(3, "A\r\nB");

      Assert.Equal("OUTPUT LABELS:\n3 A  B\n\n", _transport.Sent.Single());
      }

   [Fact]
   public async Task NullLabelAndEmptyHeaderThrow()
      {
      await Assert.ThrowsAsync<ArgumentNullException>(() => _driver.SetInputLabelAsync(1, null!));
      await Assert.ThrowsAsync<ArgumentNullException>(() => _driver.SetOutputLabelAsync(1, null!));
      // An empty header is rejected with the same exception as a null label.
      await Assert.ThrowsAsync<ArgumentNullException>(() => _driver.RequestStatusDumpAsync(string.Empty));
      }
}
