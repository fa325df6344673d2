/*
 * Wraps a US English dictation recognizer on the default audio device. It starts listening as soon
 * as it is constructed, but forwards text only after SetEnabled(true) attaches its handlers.
 */
using System;
using System.Globalization;
using System.Speech.Recognition;
using Velletra.Comm;
using Velletra.SystemProxy;

namespace SystemProxyRemote
{
    public class DictationHandler {
        SpeechRecognitionEngine recog;
        Action<VoiceResult> action;

        public DictationHandler(Action<VoiceResult> a) {
            action = a;
            recog = new SpeechRecognitionEngine(new CultureInfo("en-US"));
            recog.LoadGrammar(new DictationGrammar());
            recog.SetInputToDefaultAudioDevice();
            recog.RecognizeAsync(RecognizeMode.Multiple);
        }

        void speechRecognized(object sender, SpeechRecognizedEventArgs e) {
            action(new VoiceResult(e.Result.Text, VoiceMode.DICTATION));
        }

        /// <summary>
        /// Partial hypotheses are sent with the same mode as final results, so the callback sees
        /// interim text before the recognized phrase.
        /// </summary>
        void speechHypothesized(object sender, SpeechHypothesizedEventArgs e) {
            action(new VoiceResult(e.Result.Text, VoiceMode.DICTATION));
        }

        /// <summary>
        /// Each call adds or removes one handler pair, so repeated true calls deliver each result
        /// more than once.
        /// </summary>
        public void SetEnabled(bool enabled) {
            if(enabled) {
                recog.SpeechRecognized += speechRecognized;
                recog.SpeechHypothesized += speechHypothesized;
            } else {
                recog.SpeechRecognized -= speechRecognized;
                recog.SpeechHypothesized -= speechHypothesized;
            }
        }
    }
}
