using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Core.Rendering
{
	/// <summary>
	/// Procedural greyscale / alpha / emission textures. All result from the seeded
	/// hash and value noise (no <c>Random.*</c>), so the identical images are produced on
	/// every run. Build runs on the main thread, and this class caches every built texture.
	/// </summary>
	public static class ProceduralTextures
	{
		/// <summary>How many tile pitches fit along the 512² floor texture.</summary>
		public const int TilesPerTexture = 4;

		static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>(16);

		public static Texture2D Floor(FloorPattern pattern)
		{
			// The enum's name forms part of the key, so each pattern gets its own cache entry and
			// its own seed below.
			return Get("floor_" + pattern, () => BuildFloor(pattern));
		}

		public static Texture2D WallPanels() => Get("wall_panels", BuildWallPanels);

		public static Texture2D Plates() => Get("plates", BuildPlates);

		public static Texture2D WindowsBase() => Get("windows_base", () => BuildWindows(false));

		public static Texture2D WindowsEmission() => Get("windows_emission", () => BuildWindows(true));

		public static Texture2D BulletHole() => Get("bullet_hole", BuildBulletHole);

		public static Texture2D SoftDot() => Get("soft_dot", BuildSoftDot);

		public static Texture2D Streak() => Get("streak", BuildStreak);

		public static Texture2D MuzzleFlash() => Get("muzzle_flash", BuildMuzzleFlash);

		public static Texture2D SignFace() => Get("sign_face", BuildSignFace);

		static Texture2D Get(string key, System.Func<Texture2D> build)
		{
			// Unity's overloaded null check makes a texture destroyed elsewhere count as missing,
			// so it is rebuilt and replaces the stale entry.
			if (Cache.TryGetValue(key, out var tex) && tex != null) return tex;
			tex = build();
			tex.name = "Proc_" + key;
			Cache[key] = tex;
			return tex;
		}

		// ---------------------------------------------------------------- builders

		static Texture2D BuildFloor(FloorPattern pattern)
		{
			const int S = 512;
			const int E = S / TilesPerTexture; // 128 px tile pitch
			var px = new Color32[S * S];
			var noise = new Hash(987151u + (uint)pattern);
			var tileTint = new float[16];
			// There is one tint per tile of the 4×4 grid (TilesPerTexture²), each in 0.9–1.0.
			for (int i = 0; i < tileTint.Length; i++) tileTint[i] = 0.9f + noise.Value(i) * 0.1f;

			for (int v = 0; v < S; v++)
			for (int u = 0; u < S; u++)
			{
				float g = 0.95f
				        + (ValueNoise(u, v, 64, 11, S) - 0.5f) * 0.05f
				        + (ValueNoise(u, v, 8, 12, S) - 0.5f) * 0.03f;

				// tu and tv run 0..3, so tv*4+tu indexes 0..15 of tileTint.
				int tu = u / E, tv = v / E;       // wraps: E divides S evenly
				int x = u % E, y = v % E;

				switch (pattern)
				{
					case FloorPattern.Tiles:
					{
						g *= tileTint[tv * TilesPerTexture + tu];
						// This is the distance in pixels to the nearest tile edge, 0 at the border
						// and 63 in the middle of the 128 px tile.
						int d = Mathf.Min(Mathf.Min(x, E - 1 - x), Mathf.Min(y, E - 1 - y));
						if (d < 2) g *= 0.55f;                  // dark groove
						else if (d < 4) g *= (x < 4 || y < 4) ? 1.08f : 0.9f; // bevel
						break;
					}
					case FloorPattern.Grid:
					{
						// Unlike d, this tests u and v rather than x and y, so the seam runs only
						// along the texture's first three rows and columns and shows once per
						// texture repeat.
						bool groove = u < 3 || v < 3;               // visible panel seam
						int d = Mathf.Min(Mathf.Min(x, E - 1 - x), Mathf.Min(y, E - 1 - y));
						if (groove) g *= 0.6f;
						else if (d < 1) g *= 0.78f;                 // edge chamfer
						// maintenance slots down the middle of each bay
						int cx = Mathf.Abs(x - E / 2), cy = Mathf.Abs(y - E / 2);
						// This makes a plus-shaped slot at the bay centre (x or y == 64), 11 px
						// long on each axis.
						if ((cx < 1 && cy < 6) || (cy < 1 && cx < 6)) g *= 0.82f;
						break;
					}
					case FloorPattern.Plates:
					{
						const int p = 256;                          // plate width (2 per row)
						const int B = 128;                          // plate height
						int band = v / B;
						// Odd bands shift by half a plate (128 px). With 4 bands the shift pattern
						// repeats cleanly at the vertical wrap, and % S keeps the horizontal wrap
						// seamless.
						int uu = (u + (band % 2) * (p / 2)) % S;    // running bond
						int x2 = uu % p, y2 = v % B;
						// uu / p is 0 or 1, so each plate in a band gets its own tint of 0.92–1.0.
						g *= 0.92f + noise.Value(band * 7 + uu / p) * 0.08f;
						int d = Mathf.Min(Mathf.Min(x2, p - 1 - x2), Mathf.Min(y2, B - 1 - y2));
						if (d < 2) g *= 0.5f;                       // deep groove
						else if (d < 3) g *= 1.06f;                 // raised lip
						// A dimple sits 10 px in from each of a plate's four corners, with a
						// radius of about 3 px (√10).
						int bx = Mathf.Min(x2, p - 1 - x2) - 10, by = Mathf.Min(y2, B - 1 - y2) - 10;
						if (bx * bx + by * by < 10) g *= 0.7f;      // rivet dimple
						break;
					}
				}

				byte b = ToByte(g);
				px[v * S + u] = new Color32(b, b, b, 255);
			}

			return Finish(px, S, S, mips: true);
		}

		static Texture2D BuildWallPanels()
		{
			// Four 128 px wide panel columns, each with its own tint, seams at the
			// panel boundaries, a horizontal groove, top/bottom bands and rivets.
			const int S = 512;
			var px = new Color32[S * S];
			var noise = new Hash(14865u);
			for (int v = 0; v < S; v++)
			for (int u = 0; u < S; u++)
			{
				int col = u / 128, x = u % 128;
				// noise.Value(col) gives each of the four columns a fixed tint of 0.93–1.0.
				float g = 0.93f + noise.Value(col) * 0.07f + (ValueNoise(u, v, 64, 21, S) - 0.5f) * 0.04f;
				if (x < 2 || x > 125) g *= 0.6f;        // seam
				else if (x < 5) g *= 1.06f;             // bevel
				// horizontal groove with a lit lip below it
				int dx = Mathf.Abs(v - 128);
				if (dx < 3) g *= 0.68f;
				else if (dx < 9 && v > 128) g *= 1.05f;
				// top and bottom band
				if (v < 3 || v > S - 4) g *= 0.7f;
				// rivet
				int rx = Mathf.Min(x, 127 - x) - 8, ry = (v % 32) - 16;
				if (rx * rx + ry * ry < 5) g *= 0.78f;
				byte b = ToByte(g);
				px[v * S + u] = new Color32(b, b, b, 255);
			}
			return Finish(px, S, S, mips: true);
		}

		static Texture2D BuildPlates()
		{
			const int S = 256;
			var px = new Color32[S * S];
			for (int v = 0; v < S; v++)
			for (int u = 0; u < S; u++)
			{
				// Cell sizes 32 and 8 divide 256, so the noise wraps with the texture.
				float g = 0.95f + (ValueNoise(u, v, 32, 31, S) - 0.5f) * 0.06f
				              + (ValueNoise(u, v, 8, 32, S) - 0.5f) * 0.025f;
				int x = u % 128, y = v % 128;
				int d = Mathf.Min(Mathf.Min(x, 127 - x), Mathf.Min(y, 127 - y));
				if (d < 1) g *= 0.72f;             // seam
				else if (d < 3) g *= 1.04f;
				byte b = ToByte(g);
				px[v * S + u] = new Color32(b, b, b, 255);
			}
			return Finish(px, S, S, mips: true);
		}

		static Texture2D BuildWindows(bool emission)
		{
			const int S = 256;                      // 8 columns x 8 rows of 32² tiles
			var px = new Color32[S * S];
			var noise = new Hash(490145u);
			for (int v = 0; v < S; v++)
			for (int u = 0; u < S; u++)
			{
				int col = u / 32, row = v / 32;
				int x = u % 32, y = v % 32;
				// The glass area is x 5..28 and y 7..29. Base and emission share this test, so lit
				// glass lines up with the dark panes.
				bool frame = x < 5 || x > 28 || y < 7 || y > 29;
				if (emission)
				{
					// Per-texture-cell seeding: ~34% of the 8x8 cells are lit, each with its
					// own warm/cool hue and dim levels — broken rows, not a solid grid.
					float cell = noise.Value(row * 8 + col);
					if (cell >= 0.34f || frame) { px[v * S + u] = new Color32(0, 0, 0, 255); continue; }
					Color warm = new Color(1f, 0.78f, 0.5f);
					Color cool = new Color(0.6f, 0.8f, 1f);
					// Brightness rises from 0.65 at y = 0 to about 0.98 at y = 31, then a per-cell
					// dimmer of 0.6–1.0 is applied.
					var c = (cell < 0.07f ? cool : warm) * (0.65f + 0.35f * (y / 32f))
					        * (0.6f + noise.Value(col * 31 + row) * 0.4f);
					px[v * S + u] = new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), 255);
				}
				else
				{
					// Base layer: mullions are pale, glass pane is dark.
					float g = frame ? 0.85f : 0.35f + noise.Value(row * 13 + col * 5) * 0.12f;
					px[v * S + u] = new Color32(ToByte(g), ToByte(g), ToByte(g), 255);
				}
			}
			return Finish(px, S, S, mips: true);
		}

		static Texture2D BuildBulletHole()
		{
			const int S = 64;
			var px = new Color32[S * S];
			// c = 31.5 puts the centre between pixels 31 and 32. r reaches 1 at the edge midpoints
			// and exceeds 1 toward the corners.
			float c = S / 2f - 0.5f;
			for (int y = 0; y < S; y++)
			for (int x = 0; x < S; x++)
			{
				float dx = x - c, dy = y - c;
				float r = Mathf.Sqrt(dx * dx + dy * dy) / c;
				float ang = Mathf.Atan2(dy, dx);
				float irregular = 0.08f * Mathf.Sin(ang * 5f + 1.3f) + 0.05f * Mathf.Sin(ang * 11f);
				// Solid dark core with a frayed spalling ring radiating past it; the mesh
				// is a regular quad, so the disc must hold nearly all of the alpha itself.
				float disc = Mathf.Clamp01((0.28f + irregular * 0.5f - r) / 0.06f);
				// The ring fades out over 0.25 of radius and ends near r = 0.75, wobbled by the
				// same angular term as the disc.
				float spall = Mathf.Clamp01((0.75f + irregular - r) / 0.25f);
				float g = Mathf.Lerp(0.42f, 0.06f, disc);             // dark scorch, not pure black
				// Spalling is squared and capped at 0.75, so only the disc reaches full opacity.
				float a = Mathf.Max(disc, spall * spall * 0.75f);
				byte bv = ToByte(g);
				px[y * S + x] = new Color32(bv, bv, bv, ToByte(a));
			}
			// Clamp stops bilinear filtering from pulling opposite-edge texels into the sprite
			// border.
			return Finish(px, S, S, mips: false, wrap: TextureWrapMode.Clamp);
		}

		static Texture2D BuildSoftDot()
		{
			const int S = 64;
			var px = new Color32[S * S];
			float c = S / 2f - 0.5f;
			for (int y = 0; y < S; y++)
			for (int x = 0; x < S; x++)
			{
				// r is 1 at the centre and 0 from radius c outward, so the corners are fully
				// transparent.
				float r = 1f - Mathf.Clamp01(Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c);
				px[y * S + x] = new Color32(255, 255, 255, ToByte(r * r));
			}
			return Finish(px, S, S, mips: false, wrap: TextureWrapMode.Clamp);
		}

		static Texture2D BuildStreak()
		{
			// Elongated tracer capsule along U, tapered in V.
			const int W = 64, H = 16;
			var px = new Color32[W * H];
			for (int y = 0; y < H; y++)
			for (int x = 0; x < W; x++)
			{
				float across = 1f - Mathf.Abs((y + 0.5f) / H * 2f - 1f);
				float u = (x + 0.5f) / W;
				// Alpha ramps up over the first 15% of the length, holds full from 0.15 to 0.5,
				// and then fades to 0 at the tail.
				float along = Mathf.Clamp01(u / 0.15f) * Mathf.Clamp01((1f - u) / 0.5f); // start + fade
				float a = Mathf.Pow(across, 1.6f) * along;
				px[y * W + x] = new Color32(255, 255, 255, ToByte(a));
			}
			return Finish(px, W, H, mips: false, wrap: TextureWrapMode.Clamp);
		}

		static Texture2D BuildMuzzleFlash()
		{
			const int S = 128;
			var px = new Color32[S * S];
			float c = S / 2f - 0.5f;
			for (int y = 0; y < S; y++)
			for (int x = 0; x < S; x++)
			{
				float dx = x - c, dy = y - c;
				float r = Mathf.Sqrt(dx * dx + dy * dy) / c;
				float ang = Mathf.Atan2(dy, dx);
				// A few star spikes thinning outward.
				float spike = Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 3f)), 12f) * 0.75f
				            + Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 3f + 0.52f)), 30f) * 0.4f;
				// The edge radius is 0.32 between spikes and grows toward the tips.
				float reach = 0.32f + spike * 0.68f;
				float core = Mathf.Clamp01(1f - r / reach);
				// Smoothstep softens the edge falloff.
				core = core * core * (3f - 2f * core);
				float hot = Mathf.Clamp01(1f - r / 0.3f);
				float a = Mathf.Max(core, hot);
				// White core tinted to pale yellow toward the spike tips.
				float warm = Mathf.Clamp01(0.75f + hot);
				px[y * S + x] = new Color32(255, ToByte(0.8f + 0.2f * warm), ToByte(0.55f + 0.45f * hot), ToByte(a));
			}
			return Finish(px, S, S, mips: false, wrap: TextureWrapMode.Clamp);
		}

		static Texture2D BuildSignFace()
		{
			const int W = 256, H = 64;
			var px = new Color32[W * H];
			for (int v = 0; v < H; v++)
			for (int u = 0; u < W; u++)
			{
				float glow = 0f;
				if (u < 4 || u > W - 5 || v < 4 || v > H - 5) glow = 1f;   // trim
				// Three chevron strokes
				for (int i = 0; i < 3; i++)
				{
					// Strokes start at u = 22, 48 and 74. x0 moves right as dv shrinks, so each 8
					// px stroke points toward +u at the middle row.
					int lx = 22 + i * 26;
					int dv = Mathf.Abs(v - H / 2);
					int x0 = lx + (32 - dv) / 2;
					if (dv < 20 && (u - x0) >= 0 && (u - x0) < 8)
						glow = 1f;
				}
				// underline band
				if (v > 22 && v < 30 && u > 110 && u < 236) glow = 0.9f;
				// scanline micro-detail
				if (v > 36 && v < 42 && u > 110 && u < 200 && (u / 10) % 2 == 0) glow = 0.7f;
				byte b = ToByte(glow);
				px[v * W + u] = new Color32(b, b, b, 255);
			}
			return Finish(px, W, H, mips: true, wrap: TextureWrapMode.Clamp);
		}

		// ---------------------------------------------------------------- plumbing

		/// <summary>Uploads <paramref name="pixels"/> as an sRGB RGBA32 texture and makes it
		/// no longer readable.</summary>
		static Texture2D Finish(Color32[] pixels, int width, int height, bool mips,
		                        TextureWrapMode wrap = TextureWrapMode.Repeat)
		{
			var tex = new Texture2D(width, height, TextureFormat.RGBA32, mips);
			tex.wrapMode = wrap;
			// Trilinear filtering and anisotropy are set only when mip levels exist to blend
			// between.
			tex.filterMode = mips ? FilterMode.Trilinear : FilterMode.Bilinear;
			tex.anisoLevel = mips ? 8 : 1;
			tex.SetPixels32(pixels);
			// Releasing the CPU copy means the pixels cannot be read back or edited later. A
			// change needs a fresh build.
			tex.Apply(updateMipmaps: mips, makeNoLongerReadable: true);
			return tex;
		}

		/// <summary>
		/// Values above 1 saturate. For example, the floor bevel 0.95 × 1.08 ≈ 1.03 becomes 255.
		/// </summary>
		static byte ToByte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

		/// <summary>Smooth, tileable value noise. Lattice is <c>size/cell</c> points, so the
		/// octaves must divide the texture size evenly to tile.</summary>
		static float ValueNoise(int x, int y, int cell, uint seed, int size)
		{
			int cx = x / cell, cy = y / cell;
			float fx = (x % cell) / (float)cell, fy = (y % cell) / (float)cell;
			fx = fx * fx * (3f - 2f * fx);
			fy = fy * fy * (3f - 2f * fy);
			// There are n lattice points per axis, and (cx + 1) % n wraps the last cell back to
			// point 0 so opposite edges match. For example, size 512 with cell 64 gives n = 8.
			// Max(1) keeps n nonzero when cell > size.
			int n = Mathf.Max(1, size / cell);
			float v00 = Lattice(cx % n, cy % n, seed), v10 = Lattice((cx + 1) % n, cy % n, seed);
			float v01 = Lattice(cx % n, (cy + 1) % n, seed), v11 = Lattice((cx + 1) % n, (cy + 1) % n, seed);
			return Mathf.Lerp(Mathf.Lerp(v00, v10, fx), Mathf.Lerp(v01, v11, fx), fy);
		}

		static float Lattice(int x, int y, uint seed)
		{
			// Products overflow and wrap in the default unchecked context. That wrap is part of
			// the hash, and the masked result lies in [0,1].
			int h = x * 374761393 + y * 668265263 + (int)seed * -2048144777;
			h = (h ^ (int)((uint)h >> 13)) * 1274126177;
			return ((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777215f;
		}

		readonly struct Hash
		{
			readonly uint _seed;
			public Hash(uint seed) => _seed = seed;
			public float Value(int i)
			{
				// The unchecked casts are required because these constants exceed int.MaxValue.
				// Dividing by 2^24 keeps results in [0,1).
				int h = i * unchecked((int)0x9E3779B1) ^ (int)_seed;
				h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x85EBCA77);
				h = (h ^ (int)((uint)h >> 13)) * unchecked((int)0xC2B2AE3D);
				return ((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777216f;
			}
		}

		/// <summary>
		/// Destroys all cached procedural textures and empties the cache.
		/// </summary>
		public static void DisposeAll()
		{
			foreach (var tex in Cache.Values)
				if (tex != null) Object.Destroy(tex);
			Cache.Clear();
		}

		/// <summary>
		/// This runs before the first scene loads, so a play session entered without a domain
		/// reload starts with an empty cache.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics() => Cache.Clear();
	}
}
