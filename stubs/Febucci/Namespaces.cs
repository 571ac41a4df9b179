// Stand-in for Febucci Text Animator's namespaces that the scripts name without using their types.
namespace Febucci.UI.Effects
{
    internal static class Namespace
    {
    }
}

namespace Febucci.UI.Actions
{
    internal static class Namespace
    {
    }
}
