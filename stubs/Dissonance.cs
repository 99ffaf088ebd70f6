// Stand-in for the voice chat's per-player state (Dissonance): the player's mic level, 0..1.
// Not Dissonance's code.
namespace Dissonance
{
    public class VoicePlayerState
    {
        public float Amplitude { get; set; }
    }
}
