// Stand-in for Windows' speech recognizer and microphone: the microphone is the program's standard input,
// one utterance a line, heard by every engine that is recognizing.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace System.Speech.Recognition
{
    public enum RecognizeMode
    {
        Multiple
    }

    public class Choices
    {
        internal readonly string[] Phrases;

        public Choices(params string[] phrases)
        {
            Phrases = phrases;
        }
    }

    public class GrammarBuilder
    {
        internal readonly Choices Choices;

        public GrammarBuilder(Choices choices)
        {
            Choices = choices;
        }
    }

    public class Grammar
    {
        internal readonly string[] Phrases; // none for dictation

        public Grammar(GrammarBuilder builder)
        {
            Phrases = builder.Choices.Phrases;
        }

        protected Grammar() { }
    }

    public class DictationGrammar : Grammar { }

    public class RecognitionResult
    {
        public string Text { get; internal set; }
    }

    public class SpeechRecognizedEventArgs : EventArgs
    {
        public RecognitionResult Result { get; internal set; }
    }

    public class SpeechHypothesizedEventArgs : SpeechRecognizedEventArgs { }

    public class SpeechRecognitionEngine
    {
        static readonly List<SpeechRecognitionEngine> recognizing = new List<SpeechRecognitionEngine>();
        readonly List<Grammar> grammars = new List<Grammar>();

        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<SpeechHypothesizedEventArgs> SpeechHypothesized;

        static SpeechRecognitionEngine()
        {
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The culture is ignored here; the real engine picks an installed recognizer for it and
        /// throws ArgumentException when none exists.
        /// </summary>
        public SpeechRecognitionEngine(CultureInfo culture) { }

        public void LoadGrammar(Grammar grammar)
        {
            lock (grammars)
                grammars.Add(grammar);
        }

        public void UnloadAllGrammars()
        {
            lock (grammars)
                grammars.Clear();
        }

        public void SetInputToDefaultAudioDevice() { } // standard input, read from the first engine on

        /// <summary>
        /// The mode is ignored and the engine is added again on each call, so every line is then
        /// heard once per call. The real engine throws InvalidOperationException if recognition is
        /// already running or no grammar is loaded.
        /// </summary>
        public void RecognizeAsync(RecognizeMode mode)
        {
            lock (recognizing)
                recognizing.Add(this);
        }

        static void Listen()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                lock (recognizing)
                    recognizing.ForEach(e => e.Hear(line.Trim()));
            }
        }

        void Hear(string utterance)
        {
            lock (grammars)
            {
                foreach (var grammar in grammars)
                {
                    var text = grammar.Phrases?.FirstOrDefault(p => string.Equals(p, utterance, StringComparison.OrdinalIgnoreCase));
                    if (grammar.Phrases == null && utterance.Length > 0)
                    {
                        var words = utterance.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 1; i < words.Length; i++)
                            SpeechHypothesized?.Invoke(this, new SpeechHypothesizedEventArgs { Result = new RecognitionResult { Text = string.Join(" ", words, 0, i) } });
                        text = utterance;
                    }
                    if (text != null)
                    {
                        SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs { Result = new RecognitionResult { Text = text } });
                        return;
                    }
                }
            }
        }
    }
}
