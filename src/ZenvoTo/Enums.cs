namespace ZenvoTo;

/// <summary>
/// Connection state of the driver's transport.
/// </summary>
public enum ConnectionState
{
   /// <summary>
   /// The transport is disconnected.
   /// </summary>
   Disconnected = 0,

   /// <summary>
   /// The transport is connecting.
   /// </summary>
   Connecting = 1,

   /// <summary>
   /// The transport is connected.
   /// </summary>
   Connected = 2
}

/// <summary>
/// Tri-state indicator for whether the Videohub self-reports as a device.
/// </summary>
public enum DevicePresence
{
   /// <summary>
   /// The reported presence value was not recognised.
   /// </summary>
   Unknown,

   /// <summary>
   /// The device reports that it is present.
   /// </summary>
   True,

   /// <summary>
   /// The device reports that it is not present.
   /// </summary>
   False,

   /// <summary>
   /// The device is present but requires a firmware update.
   /// </summary>
   NeedsUpdate
}

/// <summary>
/// Lock (destination control) state of an output.
/// </summary>
public enum LockStatus
{
   /// <summary>
   /// The output is unlocked.
   /// </summary>
   Unlocked,

   /// <summary>
   /// This client is the one that holds the lock.
   /// </summary>
   OwnedByMe,

   /// <summary>
   /// Another client or external controller holds the lock.
   /// </summary>
   LockedByOther
}
