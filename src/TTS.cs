/*
 * Speaks text through SAPI on a separate thread, with a fixed rate, volume and voice. say aborts
 * the previous speech thread, if it is still alive, before starting a new one.
 */
using System;
using System.Threading;

using SpeechLib;
namespace camera.utils
{
    class TTS
    {
        /// <summary>
        /// Shared by both methods and holds the most recently started speech thread.
        /// </summary>
        private static Thread thread;

        private static void sayInThread(String text)
        {
            try
            {
                //创建SAPI，立即加载，不用等待缓冲
                ISpeechVoice voice = new SpVoice();
                voice.Rate = 1;
                voice.Volume = 80;
                // Item(0) picks the first installed voice; the empty strings apply no filter.
                voice.Voice = voice.GetVoices(string.Empty, string.Empty).Item(0);
                voice.Speak(text, SpeechVoiceSpeakFlags.SVSFDefault);

                // 如果线程没有阻塞住结束线程，要不然很有可能阻塞住
                thread.Abort();
            }
            catch (Exception)
            {
            }
        }

        public static void say(string text)
        {
            // 如果存在线程关闭，防止上次播报没有结束，这次播报很久的等待
            if (thread != null && thread.IsAlive == true)
            {
                thread.Abort();
            }

            // 另一个线程执行语音播报
            thread = new Thread(() => sayInThread(text));
            thread.Start();

        }
    }
}
