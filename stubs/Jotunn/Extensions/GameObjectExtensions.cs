// Small working replacement of the Jotunn library, part Extensions. The mod imports the namespace
// Jotunn.Extensions but calls none of its methods, so the namespace holds only this empty class.
namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
    }
}
