// Part of the stand-in for the inference engine that runs the pose network (Unity.InferenceEngine): the functional
// graph a model is compiled from. Shapes and types follow each operation; no layer of a network is held.
using System.Collections.Generic;

namespace Unity.InferenceEngine
{
    public class FunctionalTensor
    {
        internal FunctionalTensor(TensorShape shape, DataType dataType)
        {
            this.shape = shape;
            this.dataType = dataType;
        }

        internal TensorShape shape { get; }
        internal DataType dataType { get; }

        public static FunctionalTensor operator *(FunctionalTensor a, float b) => new FunctionalTensor(a.shape, a.dataType);
    }

    public class FunctionalGraph
    {
        readonly List<Model.Input> _inputs = new List<Model.Input>();

        public FunctionalTensor AddInput<T>(TensorShape shape, string name) where T : unmanaged
        {
            DataType type = typeof(T) == typeof(int) ? DataType.Int : DataType.Float;
            _inputs.Add(new Model.Input { shape = new DynamicTensorShape(shape), dataType = type });
            return new FunctionalTensor(shape, type);
        }

        public Model Compile(params FunctionalTensor[] outputs)
        {
            var model = new Model();
            model.inputs.AddRange(_inputs);
            return model;
        }
    }

    public static class Functional
    {
        public static FunctionalTensor Type(FunctionalTensor input, DataType dataType) => new FunctionalTensor(input.shape, dataType);

        public static FunctionalTensor Transpose(FunctionalTensor input, int dim0, int dim1)
        {
            var dims = new int[input.shape.rank];
            for (int i = 0; i < dims.Length; i++) dims[i] = input.shape[i];
            (dims[dim0], dims[dim1]) = (dims[dim1], dims[dim0]);
            return new FunctionalTensor(new TensorShape(dims), input.dataType);
        }

        /// <summary>A loaded network's layers would be joined into the graph here; none is ever loaded.</summary>
        public static FunctionalTensor[] Forward(Model model, params FunctionalTensor[] inputs) => throw StandIn.NoNetworks();
    }
}
