// The host's part: hands the driver a transport (here the router stand-in), registers it and uses it.
using VideohubStandIn;
using ZenvoTo;

var driver = new BlackMagicDesignVideoHubDriver(new VideohubRouter(12, 12));
driver.ConnectionStateChanged += (_, args) => Console.WriteLine($"Event: connection state {args.State}");
driver.DeviceInfoUpdated += (_, info) => Console.WriteLine($"Event: device {info.ModelName}");
driver.InputLabelChanged += (_, args) => Console.WriteLine($"Event: input {args.Port} label {args.Label}");
driver.OutputLabelChanged += (_, args) => Console.WriteLine($"Event: output {args.Port} label {args.Label}");
driver.OutputLockChanged += (_, args) => Console.WriteLine($"Event: output {args.OutputPort} lock {args.Status}");
driver.OutputRoutingChanged += (_, args) => Console.WriteLine($"Event: output {args.OutputPort} routed to input {args.InputPort}");

driver.Register();

var device = driver.DeviceInfo;
Console.WriteLine($"Protocol version: {driver.ProtocolVersion}");
Console.WriteLine($"Device: {driver} ({device.ModelName}, ID {device.UniqueId}), present {device.Presence}, " +
   $"{device.VideoInputCount} inputs, {device.VideoOutputCount} outputs");
foreach (var label in driver.InputLabels.OrderBy(label => label.Key))
   {
   Console.WriteLine($"Input {label.Key}: {label.Value}");
   }

foreach (var output in driver.OutputLabels.Keys.Order())
   {
   Console.WriteLine($"Output {output}: {driver.OutputLabels[output]}, from input {driver.OutputRouting[output]}, {driver.OutputLocks[output]}");
   }

Console.WriteLine($"Route output 1 to input 2 acknowledged: {await driver.SetRouteAsync(1, 2)}");
Console.WriteLine($"Output 1 is routed to input {driver.OutputRouting[1]}");

driver.Unregister();
Console.WriteLine($"Connection state: {driver.ConnectionState}");
