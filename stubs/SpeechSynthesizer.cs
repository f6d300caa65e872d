// Stand-in for System.Speech's SpeechSynthesizer, which Mono lacks: a device, so it only writes
// what it would say to standard output.
namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer
    {
        public void SpeakAsyncCancelAll()
        {
        }

        public void SpeakAsync(string textToSpeak) => Console.WriteLine("[speech] " + textToSpeak);
    }
}
