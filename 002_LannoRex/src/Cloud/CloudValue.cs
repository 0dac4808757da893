namespace LannoRex.Cloud
{
    /// <summary>
    /// A value that came back from a remote request along with the result of getting it, which is how a place that was
    /// asked for something which is not there is told apart from one where the request never reached anywhere at all.
    /// </summary>
    public readonly struct CloudValue<T>
    {
        private CloudValue(T value, CloudResult result)
        {
            Value = value;
            Result = result;
        }

        public T Value { get; }
        public CloudResult Result { get; }
        /// <summary>
        /// Ok follows Result alone. Value is default(T) on both failure paths, so it only carries
        /// meaning when Ok is true.
        /// </summary>
        public bool Ok { get { return Result.Ok; } }

        public static CloudValue<T> Succeeded(T value)
        {
            return new CloudValue<T>(value, CloudResult.Succeeded());
        }

        public static CloudValue<T> Failed(CloudResponse response)
        {
            return new CloudValue<T>(default(T), CloudResult.Failed(response));
        }

        /// <summary>
        /// The result is stored as given, and Ok reports whatever it holds.
        /// </summary>
        public static CloudValue<T> Failed(CloudResult result)
        {
            return new CloudValue<T>(default(T), result);
        }
    }
}
