// Part of the mod's own helper library (soldavex.ModSdk): config folder, resources, images.
using System;
using System.IO;
using UnityEngine;

namespace soldavex.ModSdk
{
    public static class ConfigFolderHelper
    {
        /// <summary>
        /// CreateDirectory also accepts a folder that already exists, so repeated calls return the
        /// same path without error.
        /// </summary>
        public static string GetOrCreateModConfigFolder(string name)
        {
            string folder = Path.Combine(BepInEx.Paths.ConfigPath, name);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public static class ModResourceBootstrap
    {
        // Writes the embedded resources to the mod's config folder, keeping files already there.
        public static string InitializeModResources(Type type, string name)
        {
            string folder = ConfigFolderHelper.GetOrCreateModConfigFolder(name);
            // For a dotted resource name such as "MyMod.Assets.icon.png", GetFileName returns the
            // whole name unchanged, so the file on disk keeps the full resource name.
            foreach (string res in type.Assembly.GetManifestResourceNames())
            {
                string file = Path.Combine(folder, Path.GetFileName(res));
                if (File.Exists(file)) continue;
                using Stream input = type.Assembly.GetManifestResourceStream(res);
                using FileStream output = File.Create(file);
                input.CopyTo(output);
            }
            // The folder is returned even when nothing was written.
            return folder;
        }
    }

    public class ImageHelper
    {
        readonly string m_folder;
        public ImageHelper(string folder) { m_folder = folder; }

        /// <summary>
        /// There are three outcomes: a missing file gives false and a null texture; a file that is
        /// present but cannot be decoded gives false with the new texture still returned; otherwise
        /// the result is true. LoadImage resizes the texture to the image, so width and height are
        /// only its starting size.
        /// </summary>
        public bool TryLoadImage(string file, int width, int height, bool linear, out Texture2D tex)
        {
            string path = Path.Combine(m_folder, file);
            tex = File.Exists(path) ? new Texture2D(width, height, TextureFormat.RGBA32, false, linear) { name = Path.GetFileNameWithoutExtension(file) } : null;
            return tex != null && tex.LoadImage(File.ReadAllBytes(path));
        }

        /// <summary>
        /// Throws FileNotFoundException both when the file is missing and when it fails to decode.
        /// </summary>
        public Sprite LoadSprite(string file, int width, int height, bool linear, float pixelsPerUnit)
            => TryLoadImage(file, width, height, linear, out Texture2D tex) ? LoadSprite(tex, pixelsPerUnit)
                : throw new FileNotFoundException("Image not loaded", Path.Combine(m_folder, file));

        /// <summary>
        /// The pivot goes at the centre: for example, a 64 by 32 texture gets pivotX 32 and pivotY
        /// 16.
        /// </summary>
        public Sprite LoadSprite(Texture2D texture, float pixelsPerUnit)
            => LoadSprite(texture, null, texture.width / 2f, texture.height / 2f, pixelsPerUnit);

        // The pivot is in pixels; a null name keeps the texture's name.
        public Sprite LoadSprite(Texture2D texture, string name, float pivotX, float pivotY, float pixelsPerUnit)
        {
            // The pixel pivot becomes the 0 to 1 fraction that Sprite.Create expects: pivotX 16 on
            // a texture 64 wide gives 0.25. Math.Max keeps a zero size from causing a division by
            // zero.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(pivotX / Math.Max(1, texture.width), pivotY / Math.Max(1, texture.height)), pixelsPerUnit);
            sprite.name = name ?? texture.name;
            return sprite;
        }
    }
}
