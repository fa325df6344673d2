/*
 * Exercises the system proxy end to end through the glob protocol. ProgramTests launch
 * SystemProxyRemote.exe under mono as its own process, aimed at an App's port, and the other
 * classes host the server in this process with App.Start. Each test writes globs as lines and
 * waits with Expect for the answer, checking fields of its JSON; since Expect skips what it is not
 * after, the order of the expectations matters. The tests need an X display with xdotool and
 * xmessage.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Velletra.Base.Graphics;
using Xunit;

namespace SystemProxyRemote.Tests
{
    // SystemProxyRemote.exe PORT [LOGFILE], started as the app starts it
    public class ProgramTests
    {
        /// <summary>
        /// The port and any further arguments, such as a log file path, go on the command line;
        /// standard output is redirected so tests can read it once the program exits.
        /// </summary>
        static Process Start(int port, string arguments = "")
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemProxyRemote.exe");
            return Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} {arguments}") { UseShellExecute = false, RedirectStandardOutput = true });
        }

        [Fact]
        public void ConnectsLogsForwardsDebugOutputAndExitsWhenTheAppClosesEvenWithADialogOpen()
        {
            var log = Path.GetTempFileName();
            using (var app = new App())
            {
                var program = Start(app.Port, log);
                app.Accept();
                app.Expect("SDebugResult", g => (string) g["debugType"] == "info" && (string) g["debugMsg"] == "Logging enabled.");
                app.Send("CRequestFileThumbnail {\"AbsoluteFilename\":\"/no/such/file\"}");
                // A missing file still gets a thumbnail answer, with an Image that holds no
                // values; the first debug glob after that answer must be a warning.
                Assert.False(app.Expect("SResponseFileThumbnail")["Image"].HasValues);
                Assert.Equal("warning", (string) app.Expect("SDebugResult")["debugType"]);
                app.Send("CRequestFileBrowser {\"requestId\":1}");
                // Blocks until a visible window titled exactly Open exists, so the app closes the
                // link while the file dialog is up.
                App.Run("xdotool", "search --sync --onlyvisible --name ^Open$");
                app.Dispose();
                // Even with the dialog open, the program must exit with code 0 within 10 seconds
                // of the link closing.
                Assert.True(program.WaitForExit(10000));
                Assert.Contains("Awaiting requests.", program.StandardOutput.ReadToEnd());
                Assert.Equal(0, program.ExitCode);
            }
            // The logged line holds the category, a colon and the message.
            Assert.Contains("log: FBC Init", File.ReadAllText(log));
        }

        [Fact]
        public void ExitsWhenNobodyListens()
        {
            // The listener is stopped before the program starts, so its connection is refused and
            // it must exit on its own.
            var app = new App();
            var port = app.Port;
            app.Dispose();
            var program = Start(port);
            Assert.True(program.WaitForExit(10000));
            Assert.Contains("Exitting", program.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void ExitsAMinuteAfterTheLastKeepAlive()
        {
            using (var app = new App())
            {
                var program = Start(app.Port);
                app.Accept();
                // The keepalive goes out about 30 seconds after connecting. The program must still
                // be running 55 seconds after it, about 85 from the start, when a timer counted
                // from the connection would already have run out. It must then stop within the
                // next 20 seconds, so the limit falls between 55 and 75 seconds after the last
                // keepalive.
                Thread.Sleep(30000);
                app.Send("CKeepAlive {}");
                Assert.False(program.WaitForExit(55000));
                Assert.True(program.WaitForExit(20000));
                Assert.Contains("Exitting due to keepalive failure.", program.StandardOutput.ReadToEnd());
            }
        }
    }

    public class ThumbnailTests
    {
        [Fact]
        public void AnswersWithTheFilesIcon()
        {
            var file = typeof(App).Assembly.Location;
            using (var app = new App().Start())
            {
                app.Send("CRequestFileThumbnail {\"AbsoluteFilename\":\"" + file + "\"}");
                var image = app.Expect("SResponseFileThumbnail")["Image"];
                var icon = ImageLoader.LoadImageFromBitmap(Icon.ExtractAssociatedIcon(file).ToBitmap());
                // The expected bytes take the same path, from icon to bitmap to
                // LoadImageFromBitmap, so the answer's base64 Pixels must match them byte for
                // byte.
                Assert.Equal(icon.Pixels, Convert.FromBase64String((string) image["Pixels"]));
            }
        }
    }

    // Mono's open-file dialog on the X display, answered with xdotool
    public class FileBrowserTests
    {
        [Fact]
        public void ReturnsTheChosenFilesOrCancel()
        {
            // GetTempFileName makes a file; adding ".d" to its name gives a fresh directory beside
            // it.
            var folder = Directory.CreateDirectory(Path.GetTempFileName() + ".d").FullName;
            foreach (var name in new[] { "a.txt", "b.txt", "c.png" })
                File.WriteAllText(Path.Combine(folder, name), name);
            using (var app = new App().Start())
            {
                app.Send("CRequestFileBrowser {\"requestId\":7,\"multiSelect\":true,\"startingDirectory\":\"" + folder +
                         "\",\"fileFilters\":[{\"description\":\"Text\",\"fileFilters\":[\"*.txt\"]},{\"description\":\"Images\",\"fileFilters\":[\"*.png\"]}]}");
                // Two quoted names select two files at once, and c.png is left out. The answer
                // must give full paths in the order typed, echo the requestId and name the result.
                Answer("type --delay 30 '\"a.txt\" \"b.txt\"'");
                App.Run("xdotool", "key Return");
                var ok = app.Expect("SFileBrowserResult");
                Assert.Equal("7 Ok", ok["requestId"] + " " + ok["result"]);
                Assert.Equal(new[] { folder + "/a.txt", folder + "/b.txt" }, ok["filenames"].ToObject<string[]>());

                // A request with only an id leaves the other fields at their defaults; Escape
                // cancels, and filenames must then hold no values.
                app.Send("CRequestFileBrowser {\"requestId\":8}");
                Answer("key Escape");
                var cancel = app.Expect("SFileBrowserResult");
                Assert.Equal("8 Cancel", cancel["requestId"] + " " + cancel["result"]);
                Assert.False(cancel["filenames"].HasValues);
            }
        }

        static void Answer(string keys)
        {
            // Waits until the dialog is visible and focused, then one second more, before sending
            // the keys.
            App.Run("xdotool", "search --sync --onlyvisible --name ^Open$ windowfocus --sync");
            Thread.Sleep(1000);
            App.Run("xdotool", keys);
        }
    }

    public class VoiceTests
    {
        // what the microphone hears: the program's standard input, one utterance a line
        class Microphone : TextReader
        {
            public readonly BlockingCollection<string> Heard = new BlockingCollection<string>();

            /// <summary>
            /// Take blocks until the test adds a line, so the reader waits for speech instead of
            /// reaching the end of input.
            /// </summary>
            public override string ReadLine() { return Heard.Take(); }
        }

        static readonly Microphone microphone = new Microphone();

        static void Run(string globs, string heard, params string[] results)
        {
            // Set before Start, so the server in this process reads its utterances from the
            // microphone.
            Console.SetIn(microphone);
            using (var app = new App().Start())
            {
                foreach (var glob in globs.Split('|'))
                    app.Send(glob);
                app.Send("CRequestFileThumbnail {}"); // its answer tells that the globs before it were taken
                app.Expect("SResponseFileThumbnail");
                // Added only once the globs have been taken, so keywords and modes are set before
                // any speech. An empty piece, as in "a||b", is heard as an empty line.
                foreach (var utterance in heard.Split('|'))
                    microphone.Heard.Add(utterance);
                foreach (var expected in results)
                {
                    var result = app.Expect("SVoiceResult")["voiceResult"];
                    Assert.Equal(expected, result["text"] + " " + result["mode"]);
                }
            }
        }

        [Fact]
        public void KeywordsAreHeardFromWhenTheyAreAddedAndOtherWordsAreNot()
        {
            // Trace: "lights on" is added, the mode goes KEYWORD, NONE, KEYWORD, an empty keyword
            // is added, then "next slide". Of the lines heard, "good morning" and the empty line
            // must give nothing, "Next Slide" gives "next slide", and "lights on" still counts
            // after the mode changes.
            Run("CAddKeyword {\"newKeyword\":\"lights on\"}|CChangeModes {\"mode\":\"KEYWORD\"}|CChangeModes {\"mode\":\"NONE\"}|CChangeModes {\"mode\":\"KEYWORD\"}|CAddKeyword {\"newKeyword\":\"\"}|CAddKeyword {\"newKeyword\":\"next slide\"}",
                "good morning||Next Slide|lights on", "next slide KEYWORD", "lights on KEYWORD");
        }

        [Fact]
        public void DictationSendsHypothesesThenTheLineAndNoKeywords()
        {
            // The first line's words must come one more at a time, up to the whole line. The
            // second line's first result must then be the hypothesis "next", not a keyword result.
            Run("CAddKeyword {\"newKeyword\":\"next slide\"}|CChangeModes {\"mode\":\"KEYWORD\"}|CChangeModes {\"mode\":\"DICTATION\"}",
                "good morning everyone|next slide", "good DICTATION", "good morning DICTATION", "good morning everyone DICTATION", "next DICTATION");
        }
    }

    // Named windows on the X display: a small one, one of 800x600, and one unmapped
    public class Windows : IDisposable
    {
        /// <summary>
        /// The second word of each entry is the geometry: "Big 800x600+200+0" runs xmessage
        /// -geometry 800x600+200+0 -title Big 800x600+200+0, so the window's title is Big.
        /// </summary>
        readonly Process[] windows = new[] { "Notes +0+0", "Big 800x600+200+0", "Hidden +0+300" }
            .Select(w => Process.Start("xmessage", "-geometry " + w.Split(' ')[1] + " -title " + w)).ToArray();

        public Windows()
        {
            App.Run("xdotool", "search --sync --onlyvisible --name ^Notes$");
            App.Run("xdotool", "search --sync --onlyvisible --name ^Big$");
            // Hidden is first waited for while visible and is then unmapped with --sync, so it
            // exists but is not viewable.
            App.Run("xdotool", "search --sync --onlyvisible --name ^Hidden$ windowunmap --sync");
        }

        public void Dispose()
        {
            foreach (var w in windows)
                w.Kill();
        }
    }

    public class CaptureTests : IClassFixture<Windows>
    {
        [Fact]
        public void ListsTheWindowsWithTheirThumbnails()
        {
            using (var app = new App().Start())
            {
                app.Send("CRequestCaptureOptions {}");
                var options = app.Expect("SCapturerOptionsResponseSuccess")["options"].ToDictionary(o => (string) o["Id"], o => o["Thumbnail"]);
                var notes = options["Notes"];
                Assert.Equal((int) notes["Resolution"]["X"] * (int) notes["Resolution"]["Y"] * 4, Convert.FromBase64String((string) notes["Pixels"]).Length);
                // The 800x600 window must come back as a thumbnail of 256 by 128.
                Assert.Equal("256 128", options["Big"]["Resolution"]["X"] + " " + options["Big"]["Resolution"]["Y"]);
                // The unmapped window is listed, but its thumbnail holds no values.
                Assert.False(options["Hidden"].HasValues);
            }
        }

        [Fact]
        public void CapturesAWindowToANewPngMappingAHiddenOneForTheShot()
        {
            using (var app = new App().Start())
            {
                app.Send("CRequestCapture {\"id\":\"Big\"}");
                var big = (string) app.Expect("SCaptureResult")["path"];
                Assert.Equal(new Size(800, 600), new Bitmap(big).Size);
                app.Send("CRequestCapture {\"id\":\"Hidden\"}");
                var hidden = (string) app.Expect("SCaptureResult")["path"];
                Assert.True(big != hidden && File.Exists(hidden));
                // After its shot, Hidden must be unmapped again: xdotool finds no visible window
                // of that name and prints nothing.
                Assert.Equal("", App.Run("xdotool", "search --onlyvisible --name ^Hidden$"));
                app.Send("CRequestCapture {\"id\":\"Nowhere\"}");
                Assert.Equal("Window Nowhere not found.", (string) app.Expect("ErrorInfo")["message"]);
            }
        }
    }

    public class RtcTests
    {
        [Fact]
        public void RtcStartMakesTheSystemOnceWithTheModesMedia()
        {
            using (var app = new App().Start())
            {
                app.Send("CRtcStart {\"mode\":\"Audio\"}");
                app.Send("CRtcStart {\"mode\":\"AudioVideo\"}");
                // The system must be made once and started twice; each start's text names the
                // media for its mode, so Audio gives video off on both sides.
                foreach (var expected in new[] { "RTC system made.", "RTC started in Audio: local media audio on, video off; remote media audio on, video off.",
                    "RTC started in AudioVideo: local media audio on, video on; remote media audio on, video on." })
                    Assert.Equal(expected, (string) app.Expect("SDebugResult")["debugMsg"]);
            }
        }
    }
}
