// Stand-in for SpeechLib, the COM interop of SAPI (no COM and no SAPI here): only the members that
// camera.utils.TTS calls. Speak hands the text, rate and volume to espeak-ng, which writes the sound
// to speech.wav in the working folder. The one voice is espeak-ng's Mandarin (cmn), as the first voice
// of SAPI on the Chinese Windows that the program's announcements are written for.
using System;
using System.Diagnostics;
using System.Text;

namespace SpeechLib
{
    public enum SpeechVoiceSpeakFlags { SVSFDefault = 0 }

    public class SpObjectToken { }

    public interface ISpeechObjectTokens
    {
        SpObjectToken Item(int Index);
    }

    public interface ISpeechVoice
    {
        int Rate { get; set; }
        int Volume { get; set; }
        SpObjectToken Voice { get; set; }
        ISpeechObjectTokens GetVoices(string RequiredAttributes, string OptionalAttributes);
        void Speak(string Text, SpeechVoiceSpeakFlags Flags);
    }

    public class SpVoice : ISpeechVoice, ISpeechObjectTokens
    {
        public int Rate { get; set; }
        public int Volume { get; set; } = 100;
        public SpObjectToken Voice { get; set; }

        public ISpeechObjectTokens GetVoices(string RequiredAttributes, string OptionalAttributes) { return this; }

        public SpObjectToken Item(int Index)
        {
            if (Index != 0) throw new ArgumentOutOfRangeException("Index");
            return new SpObjectToken();
        }

        /// <summary>SAPI's rate runs from -10 (a third of normal speed) to 10 (three times); espeak-ng's normal is 175 words a minute.</summary>
        public void Speak(string Text, SpeechVoiceSpeakFlags Flags)
        {
            ProcessStartInfo info = new ProcessStartInfo("espeak-ng",
                string.Format("-v cmn -s {0} -a {1} -w speech.wav --stdin", (int)(175 * Math.Pow(3, Rate / 10.0)), Volume));
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            using (Process process = Process.Start(info))
            {
                byte[] text = Encoding.UTF8.GetBytes(Text);
                process.StandardInput.BaseStream.Write(text, 0, text.Length);
                process.StandardInput.Close();
                process.WaitForExit();
            }
        }
    }
}
