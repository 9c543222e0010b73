// Stand-in for XNA 3.1's audio: there is no sound device, so a cue is written to standard output by name.
using System;

namespace Microsoft.Xna.Framework.Audio
{
    public class AudioEngine
    {
        public AudioEngine(string settingsFile) { }

        public void Update() { }
    }

    public class WaveBank
    {
        public WaveBank(AudioEngine audioEngine, string nonStreamingWaveBankFilename) { }
    }

    public class SoundBank
    {
        public SoundBank(AudioEngine audioEngine, string filename) { }

        public void PlayCue(string name) { Console.WriteLine(name); }
    }
}
