/*
 * Declares an empty internal attribute class that holds no data or behavior.
 */
namespace Microsoft.CodeAnalysis;

internal sealed class EmbeddedAttribute : System.Attribute
{
    public EmbeddedAttribute()
    {
    }
}
