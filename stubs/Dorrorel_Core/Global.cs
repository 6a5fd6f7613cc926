// Stands in for the maker's Dorrorel_Core framework, which no registry serves: only the members the driver uses.
using Serilog;

namespace Dorrorel_Core.Interfaces.Global;

/// <summary>
/// A class that logs through a logger handed to it.
/// </summary>
public interface IDorrorelClass
{
   /// <summary>
   /// The current class logger.
   /// </summary>
   ILogger ClassLogger { get; set; }
}

/// <summary>
/// A driver that the host registers and unregisters.
/// </summary>
public interface IDorrorelRegistration : IDorrorelClass
{
   /// <summary>
   /// Starts the driver.
   /// </summary>
   void Register();

   /// <summary>
   /// Stops the driver.
   /// </summary>
   void Unregister();
}
