using System;
using UnityEngine;

namespace ExtremeWeather;

/// <summary>
/// Procedural alpha/shade textures for the glass droplet layer of the driver-view water, all generated as one
/// horizontal atlas strip: cell 0 is a round drop, cells 1/2 two misshapen blobs, cell 3 a "runner" (round head plus
/// tapered tail), cell 4 a streak, cells 5/6 small water beads (a round one and a squashed one); cell 7 stays empty.
/// Every texel is rgb = a grey shade, alpha = coverage. Generated in code — as pixel data these are all basic
/// shapes (a disc, an SDF union of circles, a capped bar, a fading streak, gaussian spots).
/// </summary>
internal static class GlassTextures
{
    /// <summary>Cells per atlas strip.</summary>
    public const int Cells = 8;
    /// <summary>
    /// 64 texels at 30 per unit put a cell's edges about 1.07 units from its centre, so every shape
    /// must stay inside ±1.05 or it gets cut off at the cell border.
    /// </summary>
    private const int Cell = 64; // texels per cell
    private const float Scale = 30f; // texels per unit of cell space

    private struct Circle
    {
        public float X, Y, R;
        public Circle(float x, float y, float r) { X = x; Y = y; R = r; }
    }

    // Unions of overlapping circles give misshapen blobs.
    private static readonly Circle[] Round = { new Circle(0f, 0f, RoundR) };
    private static readonly Circle[] BlobA = { new Circle(-0.22f, -0.12f, 0.6f), new Circle(0.30f, 0.18f, 0.5f), new Circle(0.05f, 0.42f, 0.32f) };
    private static readonly Circle[] BlobB = { new Circle(-0.30f, 0.15f, 0.48f), new Circle(0.25f, -0.1f, 0.58f), new Circle(-0.05f, -0.5f, 0.35f) };

    /// <summary>UVs of a runner's head centre and of its outer (clean) edge, for the shader's highlight pin.</summary>
    public const float RunnerHeadV = 0.65f;
    /// <summary>
    /// Also the head circle's radius in Runner, and the bead's brightening weight in Streak, so
    /// changing it changes both cells.
    /// </summary>
    public const float RunnerHeadR = 0.6f;
    /// <summary>A round drop's radius in cell units.</summary>
    public const float RoundR = 0.86f;

    /// <summary>The shared atlas: cell 0 round, 1/2 blobs, 3 runner, 4 streak, 5/6 beads (see class doc).</summary>
    public static Texture2D Atlas()
    {
        // The strip is 8 × 64 = 512 texels wide and 64 high. Mip levels average neighbouring
        // texels, so shapes near a cell's edge can spill into the next cell at small sizes.
        var tex = new Texture2D(Cells * Cell, Cell, TextureFormat.RGBA32, mipChain: true)
        {
            name = "ExtremeWeather Glass Water",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 2,
        };
        // Row-major: texel (x, y) of cell c sits at y * 512 + c * 64 + x.
        var pixels = new Color32[tex.width * tex.height];
        for (var cell = 0; cell < Cells; cell++)
        {
            for (var y = 0; y < Cell; y++)
            {
                for (var x = 0; x < Cell; x++)
                {
                    // Units from the cell centre.
                    var u = (x + 0.5f - Cell / 2f) / Scale;
                    var v = (y + 0.5f - Cell / 2f) / Scale;
                    // Cell 7 matches no case and stays fully transparent. Cases 5 and 6 set only
                    // alpha, so their shade stays 1.
                    float shade = 1f, alpha = 0f;
                    switch (cell)
                    {
                        case 0:
                            // The radius turns depth into the 0..1 "spherical" value, so it has to
                            // match the shape's size. For the round drop it is the circle's own
                            // radius.
                            DropPixel(u, v, p => Union(Round, p), RoundR, out shade, out alpha);
                            break;
                        case 1:
                            DropPixel(u, v, p => Union(BlobA, p), radius: 0.5f, out shade, out alpha);
                            break;
                        case 2:
                            DropPixel(u, v, p => Union(BlobB, p), radius: 0.5f, out shade, out alpha);
                            break;
                        case 3:
                            DropPixel(u, v, Runner, radius: 0.42f, out shade, out alpha);
                            break;
                        case 4:
                            Streak(u, out shade, out alpha);
                            break;
                        case 5:
                        {
                            // A round water bead: a dense core over a softer halo, fading out toward the rim.
                            var d = MathF.Sqrt(u * u + v * v);
                            // At the centre this is clamp(1 + 0.4) = 1. The rim factor reaches 0
                            // at d = 1, before the cell edge at 1.05.
                            alpha = Mathf.Clamp01(Mathf.Exp(-(d / 0.16f) * (d / 0.16f)) + 0.4f * Mathf.Exp(-(d / 0.45f) * (d / 0.45f)))
                                    * (1f - World.SmoothStep(0.85f, 1f, d));
                            break;
                        }
                        case 6:
                        {
                            // A squashed bead: a soft spot, wider than it is tall.
                            var d = MathF.Sqrt(u * u * 0.6f + v * v);
                            alpha = 0.85f * Mathf.Exp(-d * d / (0.42f * 0.42f)) * (1f - World.SmoothStep(0.8f, 1f, d));
                            break;
                        }
                    }
                    pixels[y * tex.width + cell * Cell + x] = Pixel(shade, alpha);
                }
            }
        }
        tex.SetPixels32(pixels);
        // Mips are built from level 0 here. After this the pixel data can't be read back on the
        // CPU.
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>A drop cell's shade and coverage from its SDF: dark toward the outline, bright in the middle, with
    /// lighter bands just inside the lower and upper edges.</summary>
    private static void DropPixel(float u, float v, Func<Vector2, float> sdf, float radius, out float shade, out float alpha)
    {
        var p = new Vector2(u, v);
        var inside = -sdf(p); // depth inside the outline
        // A soft edge that straddles the outline, 0.055 units wide, about 1.7 texels.
        var coverage = World.SmoothStep(-0.025f, 0.03f, inside);
        if (coverage <= 0f)
        {
            shade = 0.2f;
            alpha = 0f;
            return;
        }
        // The outline's normal from the SDF gradient.
        var eps = 0.01f;
        // Central differences 0.01 units apart, about a third of a texel. Only the direction is
        // used, so the scale doesn't matter.
        var gx = sdf(p + new Vector2(eps, 0f)) - sdf(p - new Vector2(eps, 0f));
        var gy = sdf(p + new Vector2(0f, eps)) - sdf(p - new Vector2(0f, eps));
        var gLen = MathF.Sqrt(gx * gx + gy * gy);
        // The gradient can vanish by symmetry, as at the exact centre of the round drop, so the
        // normal falls back to 0 there.
        var ny = gLen > 1e-6f ? gy / gLen : 0f; // < 0 on the lower side, > 0 on the upper side
        var spherical = Mathf.Clamp01(inside / radius);

        // 1 at the outline, 0 from a third of the way in.
        var edge = 1f - World.SmoothStep(0f, 0.3f, spherical);
        // A band a little inside the lower side.
        var back = World.SmoothStep(0.1f, 0.28f, spherical) * (1f - World.SmoothStep(0.3f, 0.55f, spherical)) * Mathf.Clamp01(-ny * 1.3f);
        // The thin rim along the upper side.
        var rim = (1f - World.SmoothStep(0.02f, 0.1f, spherical)) * Mathf.Clamp01(ny * 1.5f);
        // At the outline this is (0.98 - 0.88 × 0.92) × 0.82 ≈ 0.14, and at the deepest point it
        // is 0.98.
        shade = Mathf.Lerp(0.98f, 0.1f, edge * 0.92f) * Mathf.Lerp(0.82f, 1f, spherical);
        shade = Mathf.Lerp(shade, 1f, Mathf.Max(back * 0.7f, rim * 0.55f));

        // Coverage: denser toward the outline, at least half everywhere inside, and the soft clipped edge.
        alpha = Mathf.Lerp(0.5f, 0.93f, edge);
        alpha = Mathf.Max(alpha, 0.5f + 0.35f * back);
        alpha *= coverage;
    }

    /// <summary>The smooth union (polynomial "smooth min") of circles' SDFs — the classic recipe for blobbing circles.</summary>
    private static float Union(Circle[] circles, Vector2 p)
    {
        // The start value only has to exceed any real distance in a cell (under 2) by more than k.
        // Then the first SmoothMin returns the first circle's distance unchanged.
        var d = 99f;
        foreach (var c in circles)
        {
            var cd = Vector2.Distance(p, new Vector2(c.X, c.Y)) - c.R;
            // Circles whose surfaces come within 0.18 units of each other fuse with a rounded
            // fillet.
            d = SmoothMin(d, cd, 0.18f);
        }
        return d;
    }

    /// <summary>A "runner": a round head with a tapered tail trailing below it (SDF).</summary>
    private static float Runner(Vector2 p)
    {
        // The head's centre at y = 0.3 lands on texel 32 + 9 = 41 of 64, about V 0.64, which
        // RunnerHeadV tracks. Move them together.
        const float headY = 0.3f, tailY = -0.9f;
        var head = Vector2.Distance(p, new Vector2(0f, headY)) - RunnerHeadR;
        float tail;
        // Above the head centre there is no tail. 99 makes SmoothMin return the head alone.
        if (p.y > headY)
        {
            tail = 99f;
        }
        else if (p.y < tailY)
        {
            // The cap's radius 0.05 equals the taper's end width, so the tail closes without a
            // step. Its tip at -0.95 stays inside the cell.
            tail = Vector2.Distance(p, new Vector2(0f, tailY)) - 0.05f;
        }
        else
        {
            var k = (headY - p.y) / (headY - tailY);
            // The tail narrows from 0.45 to 0.05. For example, halfway down: 0.45 - 0.4 × 0.5^0.8
            // ≈ 0.22.
            var width = Mathf.Lerp(0.45f, 0.05f, Mathf.Pow(k, 0.8f));
            tail = Mathf.Abs(p.x) - width;
        }
        return SmoothMin(head, tail, 0.2f);
    }

    private static float SmoothMin(float a, float b, float k)
    {
        // When a and b differ by k or more, this gives the plain minimum. Otherwise the result
        // dips below both, by at most k/4 when a == b (for example, 0 and 0 with k = 0.18 give
        // -0.045).
        var h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
        return Mathf.Lerp(b, a, h) - k * h * (1f - h);
    }

    /// <summary>A streak cell, varying across u only: a soft bar on both sides of the centre, darker where it's dense,
    /// plus a faint brighter bead a little left of the centre.</summary>
    private static void Streak(float u, out float shade, out float alpha)
    {
        // ax = 1 falls at |u| = 0.92, about 28 texels from the centre, inside the cell.
        var ax = MathF.Abs(u) / 0.92f; // 0 at the cell centre, 1 near its edge
        shade = 0.8f;
        alpha = 0f;
        if (ax >= 1f) // nothing painted near the cell's edge
        {
            return;
        }

        // The bar: alpha between 0.14 and 0.56, shade darker where it's dense.
        var barSoft = MathF.Exp(-MathF.Pow((ax - 0.8f) / 0.13f, 2f));
        shade = Mathf.Lerp(0.82f, 0.28f, barSoft);
        // The 0.9..1 fade brings alpha to 0 before the cutoff at ax = 1, so the cutoff leaves no
        // hard step.
        alpha = (0.14f + 0.42f * barSoft) * (1f - World.SmoothStep(0.9f, 1f, ax));

        // The bead: brighter, with a little coverage of its own.
        var beadDist = (u + 0.35f) / 0.12f;
        var bead = MathF.Exp(-beadDist * beadDist);
        shade = Mathf.Lerp(shade, 1f, bead * RunnerHeadR);
        alpha = Mathf.Max(alpha, bead * 0.32f * (1f - World.SmoothStep(0.9f, 1f, ax)));
    }

    /// <summary>Pack the shade as grey rgb and the coverage as alpha (the drop's tint is applied in the shader).</summary>
    private static Color32 Pixel(float shade, float alpha) => new(
        (byte)(255f * Mathf.Clamp01(shade)),
        (byte)(255f * Mathf.Clamp01(shade)),
        (byte)(255f * Mathf.Clamp01(shade)),
        (byte)(255f * Mathf.Clamp01(alpha)));
}
