// Part of the stand-in for the inference engine that runs the pose network (Unity.InferenceEngine): models,
// model assets and their loading. The engine runs networks on the GPU and is not served here; the game ships no
// weights, and this stand-in loads none.
using System;
using System.Collections.Generic;

namespace Unity.InferenceEngine
{
    public enum DataType { Float, Int }

    /// <summary>A network as the graph that compiled it declares it: its inputs.</summary>
    public class Model
    {
        public class Input
        {
            public DynamicTensorShape shape;
            public DataType dataType;
        }

        public List<Input> inputs = new List<Input>();
    }

    /// <summary>A model imported into the game's assets (none ships).</summary>
    public class ModelAsset : UnityEngine.Object { }

    public static class ModelLoader
    {
        public static Model Load(ModelAsset modelAsset) => throw StandIn.NoNetworks();

        public static Model Load(string path) => throw StandIn.NoNetworks();
    }

    static class StandIn
    {
        internal static NotSupportedException NoNetworks() =>
            new NotSupportedException("The inference engine is a stand-in here: it loads and runs no network.");
    }
}
