/*
 * Loads the mod's loose asset files from one assets folder and turns them into Unity objects: PNG
 * textures and sprites, WAV audio clips, and meshes read from a custom binary vertex format. Root
 * finds the folder and PathOf resolves every relative path against it. Existence checks, textures,
 * sprites and clips are kept in static dictionaries, so repeated calls return the same object.
 * ReadGjm produces a GjmData that the Build methods turn into a skinned mesh, a static mesh, or an
 * inflated, inside-out outline shell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using NR.Abilities;
using NR.Hero;
using UnityEngine;
using UnityEngine.UI;

namespace NR
{
    public static class JAssets
    {
		static string root;
		/// <summary>
		/// Each per-vertex array has length V as read by ReadGjm. onrm and oscale give the
		/// direction and per-vertex factor the outline builders push vertices along, and subs holds
		/// one triangle index list per submesh.
		/// </summary>
		public class GjmData
        {
            public Vector3[] pos, nrm, onrm;
            public Vector2[] uv;
            public float[] oscale;
            public UnityEngine.BoneWeight[] bw;
            public int[][] subs;
        }

		public static string Root
		{
			get
			{
				// The default folder is assigned before it is checked, so the search below runs at
				// most once; later calls return either that default or the folder the search
				// found.
				if (root != null) return root;
				root = Path.Combine(NRPlugin.Dir, "assets");
				if (Directory.Exists(Path.Combine(root, "model"))) return root;
				try
				{
					// Searches the plugin folder and its parent recursively. The first "assets"
					// folder holding model/selbezo/selbezo_atlas.png wins.
					string[] roots = { NRPlugin.Dir, Path.GetDirectoryName(NRPlugin.Dir) };
					foreach (string scan in roots)
					{
						if (string.IsNullOrEmpty(scan) || !Directory.Exists(scan)) continue;
						// AllDirectories descends every level below each start folder. The plugin
						// folder is scanned before its parent, so a match under the plugin folder
						// wins. IO errors such as denied access end the whole search in the catch
						// below.
						foreach (string found in Directory.GetDirectories(scan, "assets", SearchOption.AllDirectories))
							if (Directory.Exists(Path.Combine(found, "model")) && File.Exists(Path.Combine(found, "model", "selbezo", "selbezo_atlas.png")))
							{
								NRPlugin.Log.LogInfo("Using assets folder " + found);
								return root = found;
							}
					}
				}
				catch (Exception e) { NRPlugin.Log.LogWarning("Asset folder search failed: " + e.Message); }
				// When nothing matches, the default path set above is kept, so later lookups
				// resolve paths that do not exist instead of failing here.
				NRPlugin.Log.LogError("Selbezo: assets folder not found next to " + NRPlugin.Dir + " - keep the 'assets' folder beside Selbezo.dll");
				return root;
			}
		}
        /// <summary>
        /// Forward slashes are converted to the platform separator, so callers can always write
        /// paths like "sfx/hit.wav".
        /// </summary>
        public static string PathOf(string rel) { return Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar)); }

        static readonly Dictionary<string, bool> hasCache = new Dictionary<string, bool>();
        /// <summary>
        /// Both true and false results are cached, so a file added after the first check for its
        /// path stays unseen.
        /// </summary>
        public static bool Has(string rel) { bool e; if (hasCache.TryGetValue(rel, out e)) return e; e = File.Exists(PathOf(rel)); hasCache[rel] = e; return e; }

        static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();
        public static Texture2D Tex(string rel, bool mip = true, TextureWrapMode wrap = TextureWrapMode.Clamp, bool linear = false)
        {
            // For example, "ui/icon" with mip on and Clamp gives the key "ui/icon|mClamp". linear
            // is not part of the key, so the first load of a path decides that setting.
            string key = rel + (mip ? "|m" : "") + wrap;
            Texture2D t;
            // The Unity bool test also treats a destroyed texture as missing, so it is loaded
            // again.
            if (texCache.TryGetValue(key, out t) && t) return t;
            string p = PathOf(rel.EndsWith(".png") ? rel : rel + ".png");
            // A path is tried as given and then under tex/, with ".png" appended when absent.
            if (!File.Exists(p)) p = PathOf("tex/" + (rel.EndsWith(".png") ? rel : rel + ".png"));
            // The white texture is cached under the key, so the warning appears once per key.
            if (!File.Exists(p)) { NRPlugin.Log.LogWarning("Missing texture " + rel); t = Texture2D.whiteTexture; texCache[key] = t; return t; }
            // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, mip, linear);
            t.LoadImage(File.ReadAllBytes(p));
            t.wrapMode = wrap; t.filterMode = FilterMode.Bilinear; t.anisoLevel = 2;
            // Apply with true as its second argument builds the mipmaps when mip is on and drops
            // the CPU copy of the pixels. DontDestroyOnLoad keeps the texture across scene loads.
            t.name = "JJK_" + Path.GetFileNameWithoutExtension(p); t.Apply(mip, true); UnityEngine.Object.DontDestroyOnLoad(t);
            texCache[key] = t; return t;
        }

        static readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();
        public static Sprite Sprite(string rel)
        {
            Sprite s; if (spriteCache.TryGetValue(rel, out s) && s) return s;
            // Sprites use no mipmaps and clamped wrapping. A missing file still yields a sprite
            // over the white fallback texture.
            Texture2D t = Tex(rel, false, TextureWrapMode.Clamp);
            // The sprite covers the whole texture, with a centred pivot and 100 pixels per unit.
            s = UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            s.name = "JJK_" + Path.GetFileNameWithoutExtension(rel); UnityEngine.Object.DontDestroyOnLoad(s);
            spriteCache[rel] = s; return s;
        }

        public static GjmData ReadGjm(string rel)
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(PathOf(rel))))
            {
                // The file must start with the four ASCII characters GJM1, otherwise loading stops
                // with an exception.
                if (new string(r.ReadChars(4)) != "GJM1") throw new Exception("Bad GJM " + rel);
                // Of the three header integers, only the second, the vertex count V, is used.
                r.ReadInt32(); int V = r.ReadInt32(); r.ReadInt32();
                GjmData d = new GjmData { pos = new Vector3[V], nrm = new Vector3[V], uv = new Vector2[V], onrm = new Vector3[V], oscale = new float[V], bw = new BoneWeight[V] };
                // The blocks are read in a fixed order (positions, normals, UVs, outline normals,
                // outline scales, bone weights), each holding V entries, so the order must match
                // the writer exactly.
                for (int i = 0; i < V; i++) d.pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < V; i++) d.nrm[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < V; i++) d.uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < V; i++) d.onrm[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < V; i++) d.oscale[i] = r.ReadSingle();
                // Each vertex stores four bone indices followed by four weights.
                for (int i = 0; i < V; i++)
                {
                    int b0 = r.ReadInt32(), b1 = r.ReadInt32(), b2 = r.ReadInt32(), b3 = r.ReadInt32();
                    float w0 = r.ReadSingle(), w1 = r.ReadSingle(), w2 = r.ReadSingle(), w3 = r.ReadSingle();
                    d.bw[i] = new BoneWeight { boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3, weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3 };
                }
                // After the vertex blocks come S submeshes, each written as its index count
                // followed by that many indices. A truncated file throws from the reader, and the
                // using block closes the stream.
                int S = r.ReadInt32(); d.subs = new int[S][];
                for (int s = 0; s < S; s++) { int n = r.ReadInt32(); int[] t = new int[n]; for (int i = 0; i < n; i++) t[i] = r.ReadInt32(); d.subs[s] = t; }
                return d;
            }
        }

        public static Mesh BuildMesh(GjmData d, Matrix4x4[] bindposes, string name)
        {
            Mesh m = new Mesh { name = name };
            // 16-bit index buffers address at most 65535 vertices, so larger meshes switch to
            // 32-bit indices.
            if (d.pos.Length > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = d.pos; m.normals = d.nrm; m.uv = d.uv; m.boneWeights = d.bw; m.bindposes = bindposes;
            m.subMeshCount = d.subs.Length;
            // Each index list becomes its own submesh, in file order, so material slots line up
            // with subs.
            for (int s = 0; s < d.subs.Length; s++) m.SetTriangles(d.subs[s], s, true);
            // UploadMeshData(false) keeps the mesh readable on the CPU after upload. Unlike
            // BuildStaticMesh, this mesh is not marked DontDestroyOnLoad.
            m.RecalculateBounds(); m.UploadMeshData(false);
            return m;
        }

        public static Mesh BuildStaticMesh(GjmData d, string name)
        {
            Mesh m = new Mesh { name = name };
            if (d.pos.Length > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = d.pos; m.normals = d.nrm; m.uv = d.uv; m.subMeshCount = d.subs.Length;
            for (int s = 0; s < d.subs.Length; s++) m.SetTriangles(d.subs[s], s, true);
            m.RecalculateBounds(); m.UploadMeshData(false); UnityEngine.Object.DontDestroyOnLoad(m);
            return m;
        }

        // Shell: every vertex pushed along its outline normal by its own oscale*width,
        // with flipped winding; optionally limited to a single submesh.
        public static Mesh BuildStaticOutline(GjmData d, string name, float width, int onlySubmesh = -1)
        {
            Mesh m = new Mesh { name = name + "_outline" };
            int V = d.pos.Length;
            if (V > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            Vector3[] shell = new Vector3[V];
            // The floor of 0.0001 keeps a zero-scale vertex just off the surface. With width 0.02
            // and oscale 0.5, a vertex moves 0.01 along its outline normal.
            for (int i = 0; i < V; i++) shell[i] = d.pos[i] + d.onrm[i] * (width * Mathf.Max(0.0001f, d.oscale[i]));
            m.vertices = shell; m.normals = d.onrm;
            List<int> idx = new List<int>();
            for (int s = 0; s < d.subs.Length; s++)
            {
                // The default of -1 keeps every submesh.
                if (onlySubmesh >= 0 && s != onlySubmesh) continue;
                int[] t = d.subs[s];
                for (int i = 0; i < t.Length; i += 3)
                {
                    // Swapping the second and third index reverses the winding, so the shell's
                    // inner faces are the ones drawn.
                    idx.Add(t[i]); idx.Add(t[i + 2]); idx.Add(t[i + 1]);
                }
            }
            // Every kept triangle goes into the single submesh 0, so the whole outline uses one
            // material.
            m.SetTriangles(idx, 0, true);
            m.RecalculateBounds(); m.UploadMeshData(false); UnityEngine.Object.DontDestroyOnLoad(m);
            return m;
        }

        public static Mesh BuildOutlineMesh(GjmData d, Matrix4x4[] bindposes, string name, float width)
        {
            Mesh m = new Mesh { name = name + "_outline" };
            int V = d.pos.Length;
            if (V > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            Vector3[] shell = new Vector3[V];
            // There is no floor here, so a vertex with oscale 0 stays on the base surface.
            for (int i = 0; i < V; i++) shell[i] = d.pos[i] + d.onrm[i] * (width * d.oscale[i]);
            m.vertices = shell; m.normals = d.onrm; m.boneWeights = d.bw; m.bindposes = bindposes;
            List<int> idx = new List<int>();
            foreach (int[] t in d.subs)
            {
                for (int i = 0; i < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    // A triangle is kept when at least one corner has an outline scale above
                    // 0.001, so areas whose scales are all zero get no outline.
                    if (d.oscale[a] > 0.001f || d.oscale[b] > 0.001f || d.oscale[c] > 0.001f)
                    {
                        idx.Add(a); idx.Add(c); idx.Add(b); // flipped = inside of swollen shell
                    }
                }
            }
            m.SetTriangles(idx, 0, true);
            m.RecalculateBounds(); m.UploadMeshData(false);
            return m;
        }

        static readonly Dictionary<string, AudioClip> clipCache = new Dictionary<string, AudioClip>();
        public static AudioClip Clip(string name)
        {
            AudioClip c;
            // Missing or unreadable files are cached as null, so they are not retried.
            if (clipCache.TryGetValue(name, out c)) return c;
            string p = PathOf("sfx/" + name + ".wav");
            if (!File.Exists(p)) { clipCache[name] = null; return null; }
            try { c = ParseWav(File.ReadAllBytes(p), name); }
            catch (Exception e) { NRPlugin.Log.LogWarning("WAV load failed " + name + ": " + e.Message); c = null; }
            if (c) UnityEngine.Object.DontDestroyOnLoad(c);
            clipCache[name] = c; return c;
        }

        /// <summary>
        /// Offset 12 skips the RIFF header and WAVE tag. Without a fmt chunk the defaults of mono,
        /// 44100 Hz and 16 bits apply.
        /// </summary>
        static AudioClip ParseWav(byte[] b, string name)
        {
            int channels = 1, rate = 44100, bits = 16, pos = 12, dataPos = -1, dataLen = 0;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int sz = System.BitConverter.ToInt32(b, pos + 4);
                // Channels, rate and bit depth are read at offsets 2, 4 and 14 inside the fmt
                // chunk body.
                if (id == "fmt ") { channels = System.BitConverter.ToInt16(b, pos + 10); rate = System.BitConverter.ToInt32(b, pos + 12); bits = System.BitConverter.ToInt16(b, pos + 22); }
                else if (id == "data") { dataPos = pos + 8; dataLen = Math.Min(sz, b.Length - dataPos); break; }
                // Chunks are padded to an even size, so an odd size adds one byte before the next
                // header.
                pos += 8 + sz + (sz & 1);
            }
            if (dataPos < 0) throw new Exception("no data chunk");
            // n counts interleaved samples across all channels.
            int bps = bits / 8, n = dataLen / bps;
            float[] s = new float[n];
            for (int i = 0; i < n; i++)
            {
                int o = dataPos + i * bps;
                // 16-bit values are signed and divided by 32768; 24-bit values are sign-extended
                // through their top byte; 32-bit data is read as IEEE floats; any other depth is
                // treated as unsigned 8-bit centred on 128.
                if (bits == 16) s[i] = System.BitConverter.ToInt16(b, o) / 32768f;
                else if (bits == 24) s[i] = ((b[o] | (b[o + 1] << 8) | ((sbyte)b[o + 2] << 16))) / 8388608f;
                else if (bits == 32) s[i] = System.BitConverter.ToSingle(b, o);
                else s[i] = (b[o] - 128) / 128f;
            }
            // The length is given in frames: 4000 bytes of 16-bit stereo make n = 2000 samples,
            // which is 1000 frames.
            AudioClip c = AudioClip.Create("JJK_" + name, n / channels, channels, rate, false);
            c.SetData(s, 0);
            return c;
        }
    }
}
