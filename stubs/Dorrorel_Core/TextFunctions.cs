// Stands in for the maker's Dorrorel_Core framework, which no registry serves: only the members the driver uses.
using System.Text;

namespace Dorrorel_Core.Functions;

/// <summary>
/// Text helpers for logging traffic.
/// </summary>
public static class TextFunctions
{
   /// <summary>
   /// Writes printable ASCII as it is and every other byte as its hex code in angle brackets, e.g. "ACK&lt;0A&gt;".
   /// </summary>
   /// <param name="bytes">The bytes to write</param>
   public static string ByteArrayToMixAscii(byte[] bytes)
      {
      var text = new StringBuilder();
      foreach (var value in bytes)
         {
         if (value is >= 0x20 and <= 0x7E)
            {
            _ = text.Append((char)value);
            }
         else
            {
            _ = text.Append($"<{value:X2}>");
            }
         }

      return text.ToString();
      }
}
