namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// The session a communication provider currently belongs to. The driver sets it through
    /// ICommunicationProvider.CommunicationSession; nothing in this library reads it.
    /// </summary>
    public class CommunicationSession
    {
    }
}
