/*
 * Switches speech input between keyword spotting, dictation and off in response to socket
 * messages, and sends every recognized phrase back over the same socket. Recognizers are created
 * lazily on first use and afterwards only enabled or disabled. The keyword list is also kept here,
 * so a keyword recognizer created later receives every keyword added before it existed.
 */
using System.Collections.Generic;
using System.Net;
using Velletra.Base.Net;
using Velletra.Comm;
using Velletra.SystemProxy;

namespace SystemProxyRemote
{
    public class ServerVoiceController
    {
        DictationHandler dictationHandler;
        KeywordRecognizer keywordRecognizer;
        List<string> keywords = new List<string>();

        /// <summary>
        /// The constructor overwrites this initializer with NONE, so the first switch to KEYWORD is
        /// not skipped by the equality check.
        /// </summary>
        VoiceMode currentMode = VoiceMode.KEYWORD;
        NetGlobSocketTCP socket;
        
        public ServerVoiceController(NetGlobSocketTCP sk)
        {
            socket = sk;
            currentMode = VoiceMode.NONE;
            socket.GetReceiveEvent<CAddKeyword>().Event += Recv_CAddKeyword;
            socket.GetReceiveEvent<CChangeModes>().Event += Recv_CChangeModes;
        }

        public void Shutdown()
        {
            socket = null;
            dictationHandler?.SetEnabled(false);
            keywordRecognizer?.SetEnabled(false);
        }

        void Recv_CAddKeyword(CAddKeyword eventdata, IPAddress sourceaddress, int sourceport)
        {
            AddKeyword(eventdata.newKeyword);
        }

        void Recv_CChangeModes(CChangeModes eventdata, IPAddress sourceaddress, int sourceport)
        {
            ChangeModes(eventdata.mode);
        }

        public void ChangeModes(VoiceMode mode)
        {
            // Repeating the current mode is ignored, which keeps recognizer handlers from being
            // attached twice.
            if (currentMode == mode)
                return;
            currentMode = mode;
            if (currentMode == VoiceMode.KEYWORD)
            {
                if (keywordRecognizer == null)
                {
                    keywordRecognizer = new KeywordRecognizer(SendVoiceResponse);
                    // Replays the stored keywords; each AddKeyword rebuilds the grammar, so n
                    // keywords cause n rebuilds.
                    keywords.ForEach(k => { keywordRecognizer.AddKeyword(k); });
                }
                keywordRecognizer.SetEnabled(true);

                dictationHandler?.SetEnabled(false);
            }
            else if(currentMode == VoiceMode.DICTATION)
            {
                if (dictationHandler == null)
                {
                    dictationHandler = new DictationHandler(SendVoiceResponse);
                }
                dictationHandler.SetEnabled(true);
                keywordRecognizer?.SetEnabled(false);
            }
            else
            {
                keywordRecognizer?.SetEnabled(false);
                dictationHandler?.SetEnabled(false);
            }
        }

        public void AddKeyword(string newKeyword) {
            // In keyword mode with no recognizer, one is built from the earlier keywords before
            // the new keyword is stored, so the new keyword is added to it only once.
            if(currentMode == VoiceMode.KEYWORD && keywordRecognizer == null) {
                keywordRecognizer = new KeywordRecognizer(SendVoiceResponse);
                keywords.ForEach(k => { keywordRecognizer.AddKeyword(k); });
                keywordRecognizer.SetEnabled(true);
            }
            keywords.Add(newKeyword);
            keywordRecognizer?.AddKeyword(newKeyword);
        }

        public void SendVoiceResponse(VoiceResult res) {
            var vr = new SVoiceResult();
            vr.voiceResult = res;
            socket.SendGlob(vr);
        }
    }
}
