/*
 * Runs the whole transcription link against the local test server and the SignEngine folder under
 * the test binaries. A Transcriber connected through an Account receives frames, either played
 * from a made video or built by hand, and fills its recorder, signing spans and error. Each
 * connected test signs into its own new account so usage limits never carry over between tests.
 * The last two tests feed the recorder directly and never connect.
 */
using System.IO;
using LorlaRa.Capture;
using LorlaRa.Editor;
using LorlaRa.Engine;
using Xunit;

namespace LorlaRa.Tests;

/// <summary>The transcription link with both stand-ins running: the tracker beside the tests, the server.</summary>
[Collection("Data folder")]
public class TranscriptionTests(TestVideos videos) : IClassFixture<TestVideos>
{
    /// <summary>
    /// Starts the shared server on first use; every later test reuses that process.
    /// </summary>
    readonly TestServer server = TestServer.Running;

    /// <summary>160×120 at 10 fps, 6 s: a white square moves in the left half from 0 to 2 s and
    /// from 4 s to the end, and stands still from 2 to 4 s.</summary>
    string SigningVideo() => videos.Make("signing.mp4",
        "-f lavfi -i color=c=black:s=160x120:r=10:d=6[b];color=c=white:s=20x20:r=10[w];" +
        "[b][w]overlay=x='if(lt(t,2),5+25*t,if(lt(t,4),55,5+25*(t-4)))':y=50:shortest=1 -c:v libx264 -g 10 -pix_fmt yuv420p");

    /// <summary>
    /// Each call creates a new account on the server, optionally with a minutes limit, and signs
    /// into it with a fresh Account.
    /// </summary>
    Task<Transcriber> Connected(double? minutesLimit = null) => Connected(new Account(), server.NewAccount(minutesLimit: minutesLimit));

    /// <summary>
    /// SignIn returns null on success. If Ready is false after Connect, the link's Error text
    /// becomes the failure message.
    /// </summary>
    async Task<Transcriber> Connected(Account account, string email)
    {
        Assert.Null(await account.SignIn(email, TestServer.Password));
        var link = new Transcriber(account);
        await link.Connect();
        Assert.True(link.Ready, link.Error);
        return link;
    }

    [Fact]
    public async Task AWholeRunFromThePlayerGivesTheTranscriptInTimeOrder()
    {
        using var data = new DataFolder();
        string video = SigningVideo();
        using var link = await Connected();
        // Area is given in fractions of the frame; this is the left half, where the square moves.
        link.Area = (0, 0, 0.5, 1);
        link.Begin();
        // Play blocks until every frame up to the end (null) has gone to Send, and returns true
        // because nothing cancels it.
        Assert.True(new VideoPlayer().Play(video, 0, null, link.Send));

        // The still stretch has ended the first sentence; the second still grows when the video ends.
        Assert.Single(link.Lines(false));
        // Before Finish, one sentence is complete and the second is still in progress.
        Assert.NotEqual("", link.InProgress(false));
        await link.Finish();

        Assert.Equal("", link.Error);
        // The last frame of a 6 s video at 10 fps is at 5.9.
        Assert.Equal(5.9, link.TranscribedEnd, 3);
        var lines = link.Lines(false);
        Assert.Equal(2, lines.Count);
        Assert.All(lines, l => Assert.EndsWith(".", l.Text));
        Assert.InRange(lines[0].Time, 0, 1);
        Assert.InRange(lines[1].Time, 4, 5);
        Assert.Equal("", link.InProgress(false));
        // LatestText equals the finished lines joined by single spaces, so the lines and the
        // recorder agree.
        Assert.Equal(string.Join(" ", lines.Select(l => l.Text)), link.Recorder.LatestText);

        // Signing spans: the two moving stretches.
        Assert.Equal(2, link.SigningSpans.Count);
        var (first, second) = (link.SigningSpans[0], link.SigningSpans[1]);
        // The spans match the moving stretches, 0–2 s and 4–6 s, to within a frame or two.
        Assert.InRange(first.Start, 0, 0.2);
        Assert.InRange(first.End, 1.8, 2.05);
        Assert.InRange(second.Start, 3.95, 4.15);
        Assert.InRange(second.End, 5.8, 5.95);
    }

    [Fact]
    public async Task TheCropSendsOnlyTheAreaAskedFor()
    {
        using var data = new DataFolder();
        string video = SigningVideo();
        using var link = await Connected();
        // The right half, where nothing moves.
        link.Area = (0.5, 0, 0.5, 1);
        link.Begin();
        // Only 0 to 2.5 s is played, so TranscribedEnd is 2.5. Nothing moves in this half, so
        // there are no spans and no transcript.
        Assert.True(new VideoPlayer().Play(video, 0, 2.5, link.Send));
        await link.Finish();

        Assert.Equal(2.5, link.TranscribedEnd, 3);
        Assert.Empty(link.SigningSpans);
        Assert.False(link.HasTranscript);
    }

    static VideoFrame Frame(double time, int x)
    {
        // A black 64×48 buffer at 4 bytes a pixel with a white bar on rows 10 to 19. Each Fill
        // writes 40 bytes, so the bar is 10 pixels wide starting at column x.
        var pixels = new byte[64 * 48 * 4];
        for (int y = 10; y < 20; y++) Array.Fill(pixels, (byte)255, (y * 64 + x) * 4, 40);
        return new VideoFrame(time, 64, 48, pixels);
    }

    [Fact]
    public async Task AfterSigningInAsAnotherAccountTheRunGoesOverItsOwnSocket()
    {
        using var data = new DataFolder();
        var account = new Account();
        string first = server.NewAccount();
        using var link = await Connected(account, first);
        // The same Account signs out and signs into a second account whose 0.01 minutes are
        // already used. The existing link must then run as that second account and be refused.
        await account.SignOut();
        Assert.Null(await account.SignIn(server.NewAccount(minutesLimit: 0.01, minutesUsed: 0.01), TestServer.Password));

        link.Begin();
        // 20 frames a tenth of a second apart, with the bar jumping between x 0 and 20, give 2 s
        // of movement.
        for (int i = 0; i < 20; i++) link.Send(Frame(i / 10.0, i % 2 * 20));
        await link.Finish();
        Assert.Equal("Your captioning minutes are used up.", link.Error);
        Assert.Null(await account.SignIn(first, TestServer.Password));
        // The first account still shows 0 minutes used, so the run was not counted against it.
        Assert.Equal(0, account.MinutesUsed);
    }

    [Fact]
    public async Task ARunPastTheMinutesAndAMissingTrackerOrTokenGiveTheirMessages()
    {
        using var data = new DataFolder();
        using (var link = await Connected(minutesLimit: 0.02))
        {
            link.Begin();
            // 4 s of signing against a limit of 1.2 s: the server refuses the run part way.
            for (int i = 0; i < 40; i++) link.Send(Frame(i / 10.0, i % 2 * 20));
            await link.Finish();
            Assert.Equal("Your captioning minutes are used up.", link.Error);
            // A word each half second until the refusal, not the 8 of the whole run.
            Assert.InRange(link.Recorder.LatestText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length, 0, 3);
        }

        // Signed out: the server refuses the socket.
        var signedOut = new Account();
        // A signed-out Account has no sign-in, so Connect gets the 401 message and Ready stays
        // false.
        await signedOut.SignOut();
        using (var link = new Transcriber(signedOut))
        {
            await link.Connect();
            Assert.False(link.Ready);
            Assert.Equal("The server refused the connection (401). Sign in again and try again.", link.Error);
        }

        string folder = Path.Combine(AppContext.BaseDirectory, "SignEngine");
        // Moving the SignEngine folder aside makes the tracker missing. The finally block moves it
        // back even if an assertion fails, because later tests need it.
        Directory.Move(folder, folder + ".away");
        try
        {
            using var link = new Transcriber(new Account());
            await link.Connect();
            Assert.False(link.Ready);
            Assert.Contains("SignEngine.exe) is missing", link.Error);
        }
        finally { Directory.Move(folder + ".away", folder); }
    }

    [Fact]
    public void SwearWordsAreMaskedUnlessShown()
    {
        using var data = new DataFolder();
        using var link = new Transcriber(new Account());
        // Whole words are masked, keeping the first letter and starring the rest. "Dickens" is
        // untouched, while the uppercase compound is masked in full. Passing true gives the text
        // unmasked.
        link.Recorder.Record("Well fuck that, said Dickens. A classic SHITSHOW", 2);

        Assert.Equal(["Well f*** that, said Dickens."], link.Lines(false).Select(l => l.Text));
        Assert.Equal("A classic S*******", link.InProgress(false));
        Assert.Equal(["Well fuck that, said Dickens."], link.Lines(true).Select(l => l.Text));
        Assert.Equal("A classic SHITSHOW", link.InProgress(true));
    }

    [Fact]
    public void TheSavedFormatsAndTheEditorCaptionsComeFromOneTranscript()
    {
        using var data = new DataFolder();
        using var link = new Transcriber(new Account());
        link.Recorder.Record("Hello", 1);
        link.Recorder.Record("Hello friend.", 2);
        link.Recorder.Record("Hello friend. Good", 4);
        link.Recorder.Record("Hello friend. Good morning.", 5);
        // The ASS title comes from the first path without its extension, and its resolution from
        // 320 by 240.
        var video = new VideoItem("/videos/talk.mkv", "/cache/talk.mp4", 10, 320, 240, 25);

        // Each line takes the time of the snapshot where its first word appeared: 1 for "Hello
        // friend." and 4 for "Good morning."
        Assert.Equal([(0, 1.0, "Hello friend."), (1, 4.0, "Good morning.")],
            link.Lines(false).Select(l => (l.Id, l.Time, l.Text)));
        Assert.Equal("Hello friend.\nGood morning.\n", link.Saved(CaptionFile.Format.Txt, 0.5, video));
        // An offset of 0.5 moves each start earlier: 1 − 0.5 = 0.5 and 4 − 0.5 = 3.5.
        Assert.Equal("1\n00:00:00,500 --> 00:00:03,500\nHello friend.\n\n2\n00:00:03,500 --> 00:00:07,500\nGood morning.\n\n",
            link.Saved(CaptionFile.Format.Srt, 0.5, video));
        string ass = link.Saved(CaptionFile.Format.Ass, 0.5, video);
        Assert.Contains("Title: talk\n", ass);
        Assert.Contains("PlayResX: 320\nPlayResY: 240\n", ass);
        Assert.EndsWith("Dialogue: 0,0:00:00.50,0:00:03.50,Default,,0,0,0,,Hello friend.\n" +
                        "Dialogue: 0,0:00:03.50,0:00:07.50,Default,,0,0,0,,Good morning.\n", ass);

        // EditorCaptions makes one entry per word with the time that word first appeared, and
        // stores the offset instead of applying it.
        var captions = link.EditorCaptions(0.5);
        Assert.Equal(0.5, captions.Offset);
        Assert.Equal([("Hello", 1.0), ("friend.", 2.0), ("Good", 4.0), ("morning.", 5.0)],
            captions.Words.Select(w => (w.W, w.T)));
    }
}
