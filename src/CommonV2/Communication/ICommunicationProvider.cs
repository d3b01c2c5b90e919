/*
 * Exposes a communication object and a settable communication session.
 */
namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    public interface ICommunicationProvider
    {
        ICommunication Communication { get; }
        CommunicationSession CommunicationSession { get; set; }
    }
}
