using UnityEngine;

namespace Glissade3D
{
    /// <summary>
    /// Icons of the route row's buttons. The art is missing, so each is a blank placeholder.
    /// </summary>
    public static class UiIcons
    {
        public static readonly Texture2D Edit = Blank();
        public static readonly Texture2D Copy = Blank();
        public static readonly Texture2D Delete = Blank();

        private static Texture2D Blank()
        {
            Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            texture.SetPixels32(new Color32[16 * 16]);
            texture.Apply();
            return texture;
        }
    }
}
