using System.Speech.Synthesis;

namespace DalriVan
{
    /// <summary>
    /// Reads chat aloud when a voice is chosen. Voice is "off" or a voice id of GteVoices
    /// ("th-TH-PremwadeeNeural", …): an installed voice of that culture speaks; Say speaks only
    /// then, unless force (the test button) asks for it anyway.
    /// </summary>
    public static class GteVoice
    {
        static SpeechSynthesizer speech;
        public static string Voice { get; set; } = "off";

        public static void Say(string text, bool force)
        {
            if (string.IsNullOrWhiteSpace(text) || Voice == "off" && !force) return;
            try
            {
                if (speech == null) { speech = new SpeechSynthesizer(); speech.SetOutputToDefaultAudioDevice(); }
                foreach (var voice in speech.GetInstalledVoices())
                    if (voice.Enabled && Voice.StartsWith(voice.VoiceInfo.Culture.Name + "-", System.StringComparison.OrdinalIgnoreCase)) { speech.SelectVoice(voice.VoiceInfo.Name); break; }
                speech.SpeakAsyncCancelAll();
                speech.SpeakAsync(text);
            }
            catch { }
        }
    }
}
