/*
 * Declares the delegate signatures used for key-change, speaker-state and SSR source command and
 * event notifications.
 */
namespace SymeZa.AirfoilSpeakers
{
    public delegate void ATKeyChangedHandler(object sender, KeyChangedEventArgs e);

    /// <summary>
    /// Unlike the other handlers, this one passes no sender.
    /// </summary>
    public delegate void SpeakerStatesChangedHandler(SSRStateChangedEventArgs e);

    public delegate void SSRRemoteCommandResponseEventHandler(SSRSource sender, SlipstreamRemote.SSRRemoteCommand command);
    public delegate void SSRSourceEventHandler(SSRSource sender, SSREventArgs e);

}
