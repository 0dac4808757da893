// Stand-in for the WinRT Windows.Foundation types and the AsTask extension that the link's Windows
// Bluetooth backend calls. Asynchronous WinRT operations are plain tasks here.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// The operation as a task that ends early, cancelled, when the token is.
        public static Task<T> AsTask<T>(this Task<T> operation, CancellationToken token) => operation.WaitAsync(token);
    }
}
