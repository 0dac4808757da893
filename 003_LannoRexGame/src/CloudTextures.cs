/*
 * Turns the generated noise into Unity textures for the cloud shader. Prepare starts one
 * background task that builds all three byte blocks from a fixed seed. Ready polls that task and,
 * once it has finished, moves its result into s_blocks or records the failure. The Shape, Detail
 * and Cirrus getters each create their texture once, on the first read after Ready turns true, so
 * they must be read on the main thread; until then they return null.
 */
using System;
using System.Threading.Tasks;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    // The noise textures the cloud shader samples. Their bytes are computed
    // on a worker thread from a fixed seed; the textures are created on the
    // main thread the first time they are asked for once the bytes are ready.
    public static class CloudTextures
    {
        const string LogCategory = "Clouds";
        /// <summary>
        /// Each block gets its own seed (Seed, Seed + 1, Seed + 2), so the blocks share no random
        /// draws and come out the same on every run.
        /// </summary>
        const int Seed = 1912;

        sealed class Blocks
        {
            public byte[][] Shape;
            public byte[][] Detail;
            public byte[] Cirrus;
        }

        /// <summary>
        /// s_making is non-null only from Prepare until Ready takes over the task. s_failed then
        /// stays true, so Prepare never restarts a failed worker.
        /// </summary>
        static Task<Blocks> s_making;
        static Blocks s_blocks;
        static bool s_failed;
        static Texture3D s_shape;
        static Texture3D s_detail;
        static Texture2D s_cirrus;

        // Starts the worker unless the blocks exist, are being made, or failed.
        public static void Prepare()
        {
            if (s_blocks != null || s_making != null || s_failed)
            {
                return;
            }
            s_making = Task.Run(Make);
        }

        // Whether the blocks are ready; a finished worker's result is taken
        // over here.
        public static bool Ready
        {
            get
            {
                // The finished task is taken over only once. Clearing s_making afterwards makes
                // later calls go straight to the s_blocks test.
                if (s_blocks == null && s_making != null && s_making.IsCompleted)
                {
                    if (s_making.Status == TaskStatus.RanToCompletion)
                    {
                        s_blocks = s_making.Result;
                    }
                    else
                    {
                        s_failed = true;
                        // A cancelled task has no Exception, hence the null check.
                        // GetBaseException unwraps the innermost cause from the
                        // AggregateException.
                        var cause = s_making.Exception == null
                            ? null : s_making.Exception.GetBaseException();
                        GolfLog.Warn(LogCategory, "The cloud layer could not be made (" +
                            (cause != null ? cause.Message : "cancelled") + "). The sky keeps its flat clouds.");
                    }
                    s_making = null;
                }
                return s_blocks != null;
            }
        }

        public static byte[] ShapeBlock
        {
            // This is level 0 of the shape chain, the full 128-cell block, and it is null until
            // Ready.
            get { return Ready ? s_blocks.Shape[0] : null; }
        }

        public static Texture3D Shape
        {
            get
            {
                return s_shape == null && Ready
                    ? (s_shape = Texture("Cloud Shape", s_blocks.Shape, CloudNoise.ShapeSize))
                    : s_shape;
            }
        }

        public static Texture3D Detail
        {
            get
            {
                return s_detail == null && Ready
                    ? (s_detail = Texture("Cloud Detail", s_blocks.Detail, CloudNoise.DetailSize))
                    : s_detail;
            }
        }

        public static Texture2D Cirrus
        {
            get
            {
                if (s_cirrus == null && Ready)
                {
                    s_cirrus = new Texture2D(CloudNoise.CirrusSize, CloudNoise.CirrusSize,
                        TextureFormat.R8, true, linear: true)
                    {
                        name = "Cirrus",
                        wrapMode = TextureWrapMode.Repeat,
                        filterMode = FilterMode.Trilinear,
                        anisoLevel = 4
                    };
                    // Only level 0 is uploaded; Apply with updateMipmaps true builds the rest of
                    // the chain, unlike the 3D textures.
                    s_cirrus.SetPixelData(s_blocks.Cirrus, 0, 0);
                    s_cirrus.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                }
                return s_cirrus;
            }
        }

        // Drops texture references left from a previous play session.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Forget()
        {
            // Only the textures are cleared. The byte blocks and worker state are left, so a later
            // session can build fresh textures from blocks already made.
            s_shape = null;
            s_detail = null;
            s_cirrus = null;
        }

        static Blocks Make()
        {
            // This runs on the worker thread and creates no Unity objects. An exception here
            // faults the task, which Ready then reports as a warning.
            return new Blocks
            {
                Shape = CloudNoise.WithSmallerCopies(
                    CloudNoise.Shape(CloudNoise.ShapeSize, Seed), CloudNoise.ShapeSize),
                Detail = CloudNoise.WithSmallerCopies(
                    CloudNoise.Detail(CloudNoise.DetailSize, Seed + 1), CloudNoise.DetailSize),
                Cirrus = CloudNoise.Cirrus(CloudNoise.CirrusSize, Seed + 2)
            };
        }

        static Texture3D Texture(string name, byte[][] copies, int size)
        {
            // Every mip level is set from the precomputed copies.
            var texture = new Texture3D(size, size, size, TextureFormat.R8, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 0
            };
            // copies holds one array per mip level from WithSmallerCopies, down to a single cell,
            // so every level is filled from precomputed averages.
            for (int level = 0; level < copies.Length; level++)
            {
                texture.SetPixelData(copies[level], level, 0);
            }
            // updateMipmaps is false so the uploaded levels are kept as given.
            // makeNoLongerReadable drops the CPU-side copy after upload.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return texture;
        }
    }
}
