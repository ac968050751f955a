// Stand-in for the Unity engine: textures with real pixel arrays, and render textures.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Bilinear = 1, Trilinear }
public enum RenderTextureFormat { ARGB32, Default = 7 }
public enum RenderTextureReadWrite { Default, sRGB }

/// <summary>Base of all textures: size and sampling settings over a pixel array (row by row, bottom row first).</summary>
public abstract class Texture : Object
{
    internal Color[] m_pixels;
    protected int m_width, m_height;

    public int width => m_width;
    public int height => m_height;
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;
    public virtual int mipmapCount => 1;

    internal virtual Color[] PixelsRef() => m_pixels;

    /// <summary>The pixel at texture coordinates (u, v), nearest sample, wrapped by wrapMode.</summary>
    internal Color Sample(float u, float v)
    {
        Color[] px = PixelsRef();
        if (px == null || m_width == 0 || m_height == 0) return default;
        return px[Wrap(Mathf.FloorToInt(v * m_height), m_height) * m_width + Wrap(Mathf.FloorToInt(u * m_width), m_width)];
    }

    internal int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Mathf.Clamp(i, 0, n - 1);
}

/// <summary>A readable 2D image.</summary>
public class Texture2D : Texture
{
    readonly int m_mips;
    static Texture2D s_white;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        : this(width, height, textureFormat, mipChain ? 1 + (int)Math.Log2(Math.Max(1, Math.Max(width, height))) : 1, linear) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
    {
        m_width = width; m_height = height; format = textureFormat; m_mips = Math.Max(1, mipCount);
        m_pixels = new Color[width * height];
        for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = new Color(1f, 1f, 1f, 1f);
    }

    public TextureFormat format { get; }
    public override int mipmapCount => m_mips;

    /// <summary>A shared 4x4 white texture.</summary>
    public static Texture2D whiteTexture => s_white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };

    public void SetPixel(int x, int y, Color color)
    {
        if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color;
    }

    public Color[] GetPixels() => (Color[])m_pixels.Clone();
    public Color32[] GetPixels32() => Array.ConvertAll(m_pixels, c => (Color32)c);
    public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
    public void SetPixels32(Color32[] colors)
    {
        for (int i = 0; i < m_pixels.Length && i < colors.Length; i++) m_pixels[i] = colors[i];
    }

    /// <summary>Uploads to the graphics card in Unity; here the pixel array already is the texture.</summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

    /// <summary>Copies a rectangle of the active render texture into this texture at (destX, destY).</summary>
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
    {
        RenderTexture rt = RenderTexture.active;
        if (rt == null) return; // the screen: nothing is drawn on it
        int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int sx = x0 + x, sy = y0 + y;
                if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height) continue;
                SetPixel(destX + x, destY + y, rt.m_pixels[sy * rt.width + sx]);
            }
    }
}

/// <summary>A stack of equally sized images.</summary>
public sealed class Texture2DArray : Texture
{
    readonly Color[][] m_layers;

    public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
    {
        m_width = width; m_height = height; format = textureFormat;
        m_layers = new Color[depth][];
        for (int i = 0; i < depth; i++) m_layers[i] = new Color[width * height];
    }

    public int depth => m_layers.Length;
    public TextureFormat format { get; }
    internal override Color[] PixelsRef() => m_layers.Length > 0 ? m_layers[0] : null;
    /// <summary>
    /// Internal in this stub, while Unity's Texture2DArray.GetPixels is public.
    /// </summary>
    internal Color[] GetPixels(int arrayElement) => (Color[])m_layers[arrayElement].Clone();
    public void SetPixels(Color[] colors, int arrayElement) => m_layers[arrayElement] = (Color[])colors.Clone();
}

/// <summary>A render target. Cameras draw nothing into it; Graphics.Blit copies images into it.</summary>
public class RenderTexture : Texture
{
    static readonly List<RenderTexture> s_pool = new();
    bool m_created;

    public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
    {
        m_width = width; m_height = height; this.depth = depth; this.format = format;
        wrapMode = TextureWrapMode.Clamp;
        m_pixels = new Color[width * height];
    }

    public static RenderTexture active { get; set; }
    public int depth { get; set; }
    public RenderTextureFormat format { get; set; }

    /// <summary>
    /// Only a flag here, since the pixel array exists from the constructor on and Release keeps it.
    /// In Unity, Create allocates the surface on the graphics card and Release frees it.
    /// </summary>
    public bool Create() => m_created = true;
    public void Release() => m_created = false;
    public bool IsCreated() => m_created;

    /// <summary>
    /// readWrite is ignored here; in Unity it picks between sRGB and linear conversion for the
    /// texture.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
        RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
    {
        int i = s_pool.FindIndex(r => r != null && r.width == width && r.height == height && r.depth == depthBuffer && r.format == format);
        if (i < 0) return new RenderTexture(width, height, depthBuffer, format) { m_created = true };
        RenderTexture rt = s_pool[i];
        s_pool.RemoveAt(i);
        Array.Clear(rt.m_pixels);
        return rt;
    }

    public static void ReleaseTemporary(RenderTexture temp)
    {
        // The pool keeps every texture handed back for good, while Unity frees temporaries left
        // unused for a few frames.
        if (temp != null && !s_pool.Contains(temp)) s_pool.Add(temp);
    }
}
