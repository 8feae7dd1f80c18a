/*
 * Exposes the invariant culture through one shared read-only static field.
 */
using System.Globalization;

namespace MySystem.Web;

internal class Helpers
{
    public static readonly CultureInfo InvariantCulture = CultureInfo.InvariantCulture;
}
