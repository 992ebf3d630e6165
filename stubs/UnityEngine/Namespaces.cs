// Stand-in for Unity's UnityEngine.SceneManagement, UnityEngine.Rendering and UnityEngine.Playables: the scripts import these namespaces but use none of their members; an empty class keeps each import valid.
namespace UnityEngine.SceneManagement
{
    internal static class NamespaceAnchor { }
}

namespace UnityEngine.Rendering
{
    internal static class NamespaceAnchor { }
}

namespace UnityEngine.Playables
{
    internal static class NamespaceAnchor { }
}
