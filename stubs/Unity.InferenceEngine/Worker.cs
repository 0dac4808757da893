// Part of the stand-in for the inference engine that runs the pose network (Unity.InferenceEngine): the worker that
// runs a compiled model on a backend. Running a network is the GPU's work and is not done here.
using System;

namespace Unity.InferenceEngine
{
    public enum BackendType { GPUCompute, CPU }

    public class Worker : IDisposable
    {
        public Worker(Model model, BackendType backendType) { }

        public void Schedule(params Tensor[] inputs) => throw StandIn.NoNetworks();

        /// <summary>Nothing has been run, so there is no output.</summary>
        public Tensor PeekOutput() => null;

        public void Dispose() { }
    }
}
