using System.Threading;
using System.Threading.Tasks;

namespace LannoRex.Cloud
{
    /// <summary>
    /// The outgoing HTTP the service client rides on, boxed away so tests need not touch the
    /// network.
    /// </summary>
    public interface ICloudTransport
    {
        /// <summary>
        /// Sends one request and returns the answer. A null body sends none.
        /// </summary>
        Task<CloudResponse> SendAsync(string method, string path, string accessToken, string jsonBody, CancellationToken cancellation);

        /// <summary>Sends one request whose body is raw bytes.</summary>
        Task<CloudResponse> SendBytesAsync(string method, string path, string accessToken, byte[] body, string contentType, CancellationToken cancellation);

        /// <summary>Downloads a file and returns its bytes.</summary>
        Task<CloudResponse> GetBytesAsync(string path, string accessToken, CancellationToken cancellation);
    }
}
