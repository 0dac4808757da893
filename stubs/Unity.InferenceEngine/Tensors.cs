// Part of the stand-in for the inference engine that runs the pose network (Unity.InferenceEngine): shapes, tensors
// (their data held on the CPU) and the texture-to-tensor converter, whose pixels are the GPU's.
using System;
using UnityEngine;

namespace Unity.InferenceEngine
{
    public readonly struct TensorShape
    {
        readonly int[] _dims;

        public TensorShape(params int[] shape) { _dims = (int[])shape.Clone(); }

        public int rank => _dims?.Length ?? 0;

        public int this[int axis] => _dims[axis < 0 ? rank + axis : axis];

        internal int length
        {
            get
            {
                int n = 1;
                for (int i = 0; i < rank; i++) n *= _dims[i];
                return n;
            }
        }
    }

    /// <summary>A shape some of whose sides may be unknown (-1) until the network runs.</summary>
    public readonly struct DynamicTensorShape
    {
        readonly int[] _dims;

        public DynamicTensorShape(params int[] shape) { _dims = (int[])shape.Clone(); }

        public DynamicTensorShape(TensorShape shape)
        {
            _dims = new int[shape.rank];
            for (int i = 0; i < _dims.Length; i++) _dims[i] = shape[i];
        }

        public int rank => _dims?.Length ?? 0;

        public bool IsStatic() => Array.TrueForAll(_dims ?? Array.Empty<int>(), d => d >= 0);

        public TensorShape ToTensorShape()
        {
            if (!IsStatic()) throw new InvalidOperationException("The shape has sides not known yet.");
            return new TensorShape(_dims ?? Array.Empty<int>());
        }
    }

    public abstract class Tensor : IDisposable
    {
        /// <summary>The data stands on the CPU here, so a readback is done as soon as it is asked for.</summary>
        public void ReadbackRequest() { }

        public bool IsReadbackRequestDone() => true;

        public abstract void Dispose();
    }

    public class Tensor<T> : Tensor where T : unmanaged
    {
        T[] _data;

        public Tensor(TensorShape shape, bool clearOnInit = true) { _data = new T[shape.length]; }

        public T[] DownloadToArray() => (T[])_data.Clone();

        public override void Dispose() { _data = null; }
    }

    public enum TensorLayout { NHWC, NCHW }

    public struct TextureTransform
    {
        TensorLayout _layout;

        public TextureTransform SetTensorLayout(TensorLayout layout)
        {
            _layout = layout;
            return this;
        }
    }

    public static class TextureConverter
    {
        /// <summary>A texture's pixels are the GPU's, which this stand-in does not have.</summary>
        public static void ToTensor(Texture texture, Tensor<float> tensor, TextureTransform transform) =>
            throw StandIn.NoNetworks();
    }
}
