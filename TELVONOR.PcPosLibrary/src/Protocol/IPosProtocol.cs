/*
 * Contract for turning requests into bytes and reply bytes back into results.
 */
namespace TELVONOR.PcPosLibrary.Protocol
{
    public interface IPosProtocol
    {
        byte[] PackRequest(PcPosRequest request);
        PcPosResult UnpackResponse(byte[] responseBytes);
    }
}
