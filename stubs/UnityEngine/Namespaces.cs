// Stand-in for Unity's UnityEngine.Rendering and UnityEngine.Playables: the scripts import these namespaces but use none of their members; one enum each keeps the imports valid.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }
}
