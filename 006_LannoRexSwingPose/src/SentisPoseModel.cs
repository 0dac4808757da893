using System;
using System.IO;
using LannoRex.Core;
using LannoRex.Game;
using Unity.InferenceEngine;
using UnityEngine;

namespace LannoRex.SwingPose
{
    /// <summary>
    /// The Sentis person-pose network, behind <see cref="ISwingPoseModel"/>.
    ///
    /// <para>THE MODEL IS NOT IN HERE.</para>
    ///
    /// The weights travel beside the game (<c>Resources/LannoRex/SwingPose/</c>,
    /// or <c>StreamingAssets/SwingPose/</c> to swap them after shipping).
    ///
    /// Here is how it runs:
    ///
    ///  - The GPU where compute shaders exist, the CPU otherwise.
    ///    <para>Work begun on a frame comes back on a later frame, and the
    ///    consumer knows it.</para>
    ///  - The camera is read STRAIGHT ONTO THE GPU.
    ///    <para><c>Begin</c> does the crop with one <c>Graphics.Blit</c> and
    ///    hands the crop to <c>TextureConverter.ToTensor</c>, so a camera
    ///    frame never crosses to the CPU. The simulated camera and the
    ///    physical one are the same texture to this code.</para>
    ///  - The graph takes channels-last pixels; a channels-first network gets
    ///    a <c>Transpose</c> at the input of the model's own graph — compiled
    ///    in once, not remembered later.
    ///  - THE CROP is cut into the square the network wants, with no
    ///    letterboxing.
    /// </summary>
    public sealed class SentisPoseModel : ISwingPoseModel, IDisposable
    {
        /// <summary>Where the game's own copy lives, relative to its
        /// Resources folder (<c>Resources/LannoRex/SwingPose/PoseModel.*</c>),
        /// under its ASSET name rather than its FILE name.</summary>
        public const string ResourcePath = "LannoRex/SwingPose/PoseModel";

        /// <summary>Where a build looks if it has no Resources copy: to
        /// override the model after shipping.</summary>
        public const string StreamingFile = "SwingPose/pose-model.sentis";

        /// <summary>THE size, when a swapped model declares no size of its
        /// own.</summary>
        public const int DefaultSize = 192;

        readonly Worker _worker;
        readonly int    _size;

        /// <summary>The square crop the network reads: one <c>Blit</c> per
        /// frame, allocated once.</summary>
        readonly RenderTexture _crop;

        /// <summary>The network's input, allocated once.</summary>
        readonly Tensor<float> _input;

        /// <summary>
        /// Owned by the worker and replaced on every Schedule; only read between Begin and TryEnd.
        /// </summary>
        Tensor<float> _output;
        bool          _running;

        /// <summary>Registers <see cref="Create"/> as the game's pose-model
        /// factory before anything else loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // SubsystemRegistration runs before the first scene loads, so the factory is set
            // before any camera asks for it.
            SwingPoseModels.Factory = Create;
        }

        /// <summary>The model, or null where this build shipped none: a game
        /// that ships without the weights still builds and still runs.</summary>
        public static ISwingPoseModel Create()
        {
            Model model = Load(out string from);
            if (model == null) return null;
            var it = new SentisPoseModel(model);
            GolfLog.Info(
                "SwingCamera",
                "Body tracking loaded its pose model from " + from + " (" + it._size + " px).");
            return it;
        }

        static Model Load(out string from)
        {
            from = null;
            // The Resources copy wins; the StreamingAssets file is read only when the build
            // carries none.
            ModelAsset asset = Resources.Load<ModelAsset>(ResourcePath);
            if (asset != null)
            {
                from = "Resources/" + ResourcePath;
                return ModelLoader.Load(asset);
            }
            string path = Path.Combine(Application.streamingAssetsPath, StreamingFile);
            if (File.Exists(path))
            {
                from = path;
                return ModelLoader.Load(path);
            }
            // No model anywhere is not an error: Create turns this into a null model.
            return null;
        }

        SentisPoseModel(Model model)
        {
            Model.Input input = model.inputs[0];
            _size = SizeOf(input.shape);
            var graph = new FunctionalGraph();
            // The pixels at the network's size, scaled from 0..1 to 0..255.
            FunctionalTensor x = graph.AddInput<float>(
                new TensorShape(1, _size, _size, 3), "picture") * 255f;
            // The WEIGHTS' type: this graph still takes the camera's floats,
            // and the bridge between the two is this call.
            if (input.dataType != DataType.Float)
                x = Functional.Type(x, input.dataType);
            // A channels-first network's input is two Transposes away from
            // the graph this file feeds it, paid ONCE, inside the model's own
            // graph.
            if (IsChannelsFirst(input.shape)) x = Functional.Transpose(Functional.Transpose(x, 1, 3), 2, 3);
            FunctionalTensor[] outputs = Functional.Forward(model, x);
            Model compiled = graph.Compile(outputs[0]);
            // Compute shaders decide the backend once, for the life of this model.
            _worker = new Worker(compiled,
                SystemInfo.supportsComputeShaders ? BackendType.GPUCompute : BackendType.CPU);
            // Linear, so the Blit does no colour conversion of the 0..1 values the graph scales to
            // 0..255.
            var crop = new RenderTexture(_size, _size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            crop.name = "Swing pose crop";
            _crop = crop;
            _crop.Create();
            // Shaped to match the graph's "picture" input exactly, so ToTensor can fill it in
            // place every frame.
            _input = new Tensor<float>(new TensorShape(1, _size, _size, 3), true);
        }

        /// <summary>The square side the network reads, off its own input: a
        /// swapped model declares its size in its own file.</summary>
        static int SizeOf(DynamicTensorShape shape)
        {
            // A dynamic or non-rank-4 input declares no usable side, so the default is used and
            // the layout is treated as channels-last.
            if (shape.rank != 4 || !shape.IsStatic()) return DefaultSize;
            TensorShape s = shape.ToTensorShape();
            // Channels-first declares H and W at 2 AND 3; trusting index 1
            // would read the channel count off a swapped-in network.
            int size = IsChannelsFirst(shape) ? s[2] : s[1];
            // Only sides from 17 to 1024 are taken; anything else, such as a channel count read by
            // mistake, falls back to 192.
            return size > 16 && size <= 1024 ? size : DefaultSize;
        }

        static bool IsChannelsFirst(DynamicTensorShape shape)
        {
            if (shape.rank != 4 || !shape.IsStatic()) return false;
            TensorShape s = shape.ToTensorShape();
            // A shape that has 3 at both index 1 and index 3 counts as channels-last, so only a
            // shape whose channels sit unambiguously at index 1 gets transposed.
            return s[1] == 3 && s[3] != 3;
        }

        // --- ISwingPoseModel --------------------------------------------

        public bool Begin(Texture frame, float cropLeft, float cropSize)
        {
            // Only one inference is ever in flight: a new frame is refused until TryEnd has
            // collected the last one.
            if (frame == null || _running) return false;
            // The CROP and the resize in one pass — the ONLY texture copy the
            // model makes, and it never leaves the GPU.
            Graphics.Blit(frame, _crop, new Vector2(cropSize, 1f), new Vector2(cropLeft, 0f));
            // The channels-last tensor the graph's input declares.
            TextureTransform layout = default;
            TextureConverter.ToTensor(_crop, _input,
                layout.SetTensorLayout(TensorLayout.NHWC));
            _worker.Schedule(_input);
            // PeekOutput hands back the worker's own output tensor without waiting; a non-float
            // output is refused here, leaving _running false so nothing is ever awaited.
            _output = _worker.PeekOutput() as Tensor<float>;
            if (_output == null) return false;
            // The readback is only requested here; TryEnd polls it, so the GPU result arrives on a
            // later frame without stalling this one.
            _output.ReadbackRequest();
            _running = true;
            return true;
        }

        public bool TryEnd(out float[] output)
        {
            output = null;
            // Returns false until the readback has finished, so callers poll once per frame.
            if (!_running || _output == null || !_output.IsReadbackRequestDone()) return false;
            output = _output.DownloadToArray();
            // Clearing this is what lets the next Begin schedule again.
            _running = false;
            return true;
        }

        public void Dispose()
        {
            _worker?.Dispose();
            _input?.Dispose();
            if (_crop != null)
            {
                _crop.Release();
                SwingCameraRig.DestroyThing(_crop);
            }
        }
    }
}
