// Stand-in for the maker's Velletra.Comm.
namespace Velletra.Comm
{
    public enum VoiceMode
    {
        NONE,
        KEYWORD,
        DICTATION
    }

    public class VoiceResult
    {
        public string text;
        public VoiceMode mode;

        public VoiceResult(string text, VoiceMode mode)
        {
            this.text = text;
            this.mode = mode;
        }
    }

    public class ErrorInfo
    {
        public string message;

        public ErrorInfo(string message)
        {
            this.message = message;
        }
    }
}
