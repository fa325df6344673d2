/*
 * Listens on the default audio device for a set of US English keywords and, once enabled, forwards
 * each match as a keyword result. The whole grammar is rebuilt from the keyword list on every
 * addition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Speech.Recognition;
using Velletra.Comm;
using Velletra.SystemProxy;

namespace SystemProxyRemote
{
    class KeywordRecognizer {
        SpeechRecognitionEngine recog;
        Action<VoiceResult> action;
        List<string> keywords = new List<string>();

        public KeywordRecognizer(Action<VoiceResult> a) {
            action = a;
            recog = new SpeechRecognitionEngine(new CultureInfo("en-US"));
            RebuildGrammar();
            recog.SetInputToDefaultAudioDevice();
            recog.RecognizeAsync(RecognizeMode.Multiple);
        }

        public void AddKeyword(string newKeyword)
        {
            // Null or empty keywords are ignored; duplicates are kept.
            if (!string.IsNullOrEmpty(newKeyword))
            {
                keywords.Add(newKeyword);
                RebuildGrammar();
            }
        }

        public void RebuildGrammar()
        {
            recog.UnloadAllGrammars();
            // A placeholder one-word grammar is loaded while the list is empty, so the running
            // engine always has a grammar.
            Grammar grammar = new Grammar(new GrammarBuilder(new Choices("tmp")));
            if (keywords.Count > 0)
            {
                grammar = new Grammar(new GrammarBuilder(new Choices(keywords.ToArray())));
            }

            recog.LoadGrammar(grammar);
        }

        void keywordRecognized(object sender, SpeechRecognizedEventArgs e) {
            action(new VoiceResult(e.Result.Text, VoiceMode.KEYWORD));
        }

        public void SetEnabled(bool enabled) {
            if (enabled) {
                recog.SpeechRecognized += keywordRecognized;
            } else {
                recog.SpeechRecognized -= keywordRecognized;
            }
        }
    }
}
