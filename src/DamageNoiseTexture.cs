using UnityEngine;

/// <summary>
/// The tileable greyscale noise that the damage surface shader breaks its
/// stains up with (_DmgNoiseTex). Made once, on first use.
/// </summary>
public static class DamageNoiseTexture
{
    const int Size = 128;
    const int Cells = 8;

    static Texture2D _noise;

    /// <summary>The shared noise texture.</summary>
    public static Texture Noise()
    {
        if (_noise != null) return _noise;

        // Value noise over an 8x8 lattice that wraps, in three octaves, so the texture tiles.
        var random = new System.Random(1337);
        var pixels = new Color[Size * Size];
        float[] sum = new float[Size * Size];
        float amplitude = 1f, total = 0f;
        for (int octave = 0, cells = Cells; octave < 3; octave++, cells *= 2, amplitude *= 0.5f)
        {
            float[] lattice = new float[cells * cells];
            for (int i = 0; i < lattice.Length; i++) lattice[i] = (float)random.NextDouble();
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float fx = (float)x * cells / Size, fy = (float)y * cells / Size;
                    int x0 = (int)fx, y0 = (int)fy;
                    int x1 = (x0 + 1) % cells, y1 = (y0 + 1) % cells;
                    float tx = Mathf.SmoothStep(0f, 1f, fx - x0), ty = Mathf.SmoothStep(0f, 1f, fy - y0);
                    float a = Mathf.Lerp(lattice[y0 * cells + x0], lattice[y0 * cells + x1], tx);
                    float b = Mathf.Lerp(lattice[y1 * cells + x0], lattice[y1 * cells + x1], tx);
                    sum[y * Size + x] += amplitude * Mathf.Lerp(a, b, ty);
                }
            }
            total += amplitude;
        }
        for (int i = 0; i < pixels.Length; i++)
        {
            float v = sum[i] / total;
            pixels[i] = new Color(v, v, v, 1f);
        }

        _noise = new Texture2D(Size, Size);
        _noise.name = "DamageNoise";
        _noise.wrapMode = TextureWrapMode.Repeat;
        _noise.SetPixels(pixels);
        _noise.Apply();
        return _noise;
    }
}
