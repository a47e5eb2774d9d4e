/*
 * Contract for one request-and-reply byte exchange with a terminal, offered as a blocking call and
 * as a cancellable asynchronous call.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TELVONOR.PcPosLibrary.Transport
{
    public interface IPosTransport
    {
        byte[] SendAndReceive(byte[] requestBytes);
        Task<byte[]> SendAndReceiveAsync(byte[] requestBytes, CancellationToken cancellationToken = default);
    }
}
