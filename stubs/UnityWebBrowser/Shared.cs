// Stand-in for the UnityWebBrowser package's shared types (VoltstroStudios.UnityWebBrowser.Shared).
namespace VoltstroStudios.UnityWebBrowser.Shared
{
    public struct Resolution
    {
        public uint Width;
        public uint Height;

        public Resolution(uint width, uint height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>Windows virtual-key codes, the keys the input handler reports.</summary>
    public enum WindowsKey
    {
        Back = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Left = 37, Up = 38, Right = 39, Down = 40, Delete = 46,
        D0 = 48, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }
}

namespace VoltstroStudios.UnityWebBrowser.Shared.GlobalInput
{
    // The game's scripts import this namespace without using anything from it; this keeps it present.
    internal static class NamespaceAnchor
    {
    }
}
