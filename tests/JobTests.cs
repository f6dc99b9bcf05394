/*
 * Drives the whole game scene by text commands to the fixture's host (click, down, up, wait, type,
 * key, tap2, choose) and checks what ends up on screen, in the audio sources and in the captured
 * console output. Each test starts from a fresh host and settings folder built by the base
 * fixture, and several tests create a second Host to act as a later start of the game. Timing
 * checks rely on the host's simulated waits and on WaitUntil running frames until a condition
 * holds.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The jobs of the game, run through the example's scene as a user would.</summary>
public class JobTests : SceneFixture
{
    /// <summary>
    /// Matches the whole volume label, for example "42 Percent Volume (fair)", with the grade as
    /// one of three words.
    /// </summary>
    static readonly Regex VolumeText = new Regex(@"^\d+ Percent Volume \((poor|fair|good)\)$");

    [Fact]
    public void SoundCheckPlaysTheSoundShowsHelpAndGoesOn()
    {
        // The accessibility audio is expected to be playing already when the scene starts, before
        // any command.
        Assert.True(Find<AudioSource>("EnableAccessibilityAudio").isPlaying);
        host.Do("click PlaySoundButton");
        Assert.True(Find<AudioSource>("TalkingTestAudio").isPlaying);
        host.Do("click PlaySoundHelpButton");
        Assert.True(Shown("Page1GeneralHelp") && !Shown("Page1"));
        host.Do("click PlaySoundGeneralHelpCloseButton");
        Assert.True(Shown("Page1") && !Shown("Page1GeneralHelp"));
        host.Do("click HeardButton");
        Assert.True(Shown("Page2") && !Shown("Page1"));
        Assert.False(Find<AudioSource>("TalkingTestAudio").isPlaying);
    }

    [Fact]
    public void MicrophoneLeadsToPage3OnlyWhenThereIsOne()
    {
        host.Do("click HeardButton");
        host.Do("click EnableMicrophoneButton");
        // The two waits add up to 2.2 s: at 1.5 s Page2 must still be showing, and by 2.2 s Page3
        // must have replaced it.
        host.Do("wait 1.5");
        Assert.True(Shown("Page2"));
        host.Do("wait 0.7");
        Assert.True(Shown("Page3") && !Shown("Page2"));

        // Clearing the variable the fixture set means the second host starts with no microphone
        // file to read, so the same clicks must print the error and stay on Page2.
        Environment.SetEnvironmentVariable("MICROPHONE_WAV", null);
        Host noMicrophone = new Host();
        noMicrophone.Do("click HeardButton");
        noMicrophone.Do("click EnableMicrophoneButton");
        noMicrophone.Do("wait 2.2");
        Assert.Contains("Microphone not connected!", output.ToString());
        Assert.True(Shown("Page2") && !Shown("Page3"));
    }

    [Fact]
    public void EchoTestSendsAsYouSaidThenPlaysTheRecordingAndTheReply()
    {
        ReachPage3();
        host.Do("down EchoPlayButton");
        host.Do("wait 0.8");
        host.Do("up EchoPlayButton");
        // Waits up to 6 s until the captured output holds two lines saying the reply audio plays.
        WaitUntil(() => Regex.Matches(output.ToString(), @"\[sound\] LexResponseAudio plays").Count == 2, 6);
        Assert.Equal("youSaid", Find<LexManager>("LexManager").sessionID);
        Assert.Matches(VolumeText, Find<Text>("Page3VolumeImageText").text);
        // The recording's playback must be printed before the last reply line, so the user's own
        // audio comes first.
        Assert.True(output.ToString().IndexOf("PlayWavAudio: playing") < output.ToString().LastIndexOf("LexResponseAudio plays"));
    }

    [Fact]
    public void TextOnlyGoesToGameplayWithTheSameSessionIdAtTheNextStart()
    {
        host.Do("click Page1TextOnly");
        Assert.True(Shown("GameplayScreen") && !Shown("Page1"));
        string sessionId = Find<LexManager>("LexManager").sessionID;
        Assert.True(Guid.TryParse(sessionId, out _));

        // A second Host stands for the next start; the settings folder is unchanged, so the
        // session id read back must match the first one.
        Host nextStart = new Host();
        nextStart.Do("click Page1TextOnly");
        Assert.Equal(sessionId, Find<LexManager>("LexManager").sessionID);
        Assert.Contains("SessionID: " + sessionId, output.ToString());
    }

    [Fact]
    public void TypedChatShowsBothLinesAndPlaysTheReply()
    {
        host.Do("click Page1TextOnly");
        // A bare "type" sends nothing, so no chat line appears.
        host.Do("type");
        Assert.Empty(ChatLines());
        host.Do("type hello");
        WaitUntil(() => ChatLines().Length == 2);
        // The user's line keeps a trailing newline while the reply has none.
        Assert.Equal(new[] { "hello\n", "You said: hello" }, ChatLines());
        Assert.Equal("You said: \" hello\"", Find<Text>("RequestText").text);
        Assert.True(Find<AudioSource>("LexResponseAudio").isPlaying);

        // Setting the flag by hand and running one frame checks that the chat box and send button
        // are disabled while an interaction is in progress.
        Find<LexManager>("LexManager").interactionInProgress = true;
        host.Frame();
        Assert.False(Find<InputField>("ChatBox").interactable);
        Assert.False(Find<Button>("SendTextButton").interactable);
    }

    [Fact]
    public void ArrowsBringBackSentLinesAndTheDraft()
    {
        host.Do("click Page1TextOnly");
        InputField chatBox = Find<InputField>("ChatBox");
        host.Do("type hello");
        // Waits for the chat box to be usable again before the second message, or the typing would
        // be lost.
        WaitUntil(() => ChatLines().Length == 2 && chatBox.interactable);
        host.Do("type how are you");
        WaitUntil(() => ChatLines().Length == 4);
        chatBox.text = "draft";
        // History trace: draft, then up gives "how are you", up gives "hello", a third up stays at
        // the oldest line, and two downs come back to the unsent draft.
        host.Do("key up");
        Assert.Equal("how are you", chatBox.text);
        host.Do("key up");
        Assert.Equal("hello", chatBox.text);
        host.Do("key up");
        Assert.Equal("hello", chatBox.text);
        host.Do("key down");
        host.Do("key down");
        Assert.Equal("draft", chatBox.text);
    }

    [Fact]
    public void HoldToTalkListensThinksAndSendsTheRecording()
    {
        ReachGameplayWithMicrophone();
        Text buttonText = Find<Text>("GamePlayButtonText");
        Image buttonImage = Find<Image>("GamePlayButton");
        Assert.Equal("Hold to Talk", buttonText.text);
        host.Do("down GamePlayButton");
        // Text and sprite name are compared together as one tuple.
        Assert.Equal(("Listening...", "Listening"), (buttonText.text, buttonImage.sprite.name));
        host.Do("wait 0.8");
        host.Do("up GamePlayButton");
        Assert.Equal(("thinking...", "Thinking"), (buttonText.text, buttonImage.sprite.name));
        // A press while it thinks is ignored, and so is its release later: nothing more is sent.
        host.Do("down GamePlayButton");
        // The press above happens while the game shows "thinking...", and the wait covers the
        // reply arriving and the button returning to "Hold to Talk".
        WaitUntil(() => ChatLines().Length == 2 && buttonText.text == "Hold to Talk");
        host.Do("up GamePlayButton");
        host.Do("wait 1");
        Assert.Equal(2, ChatLines().Length);
        Assert.Equal("Waiting", buttonImage.sprite.name);
        // The user's line is the recording length with one decimal and under one second, followed
        // by a newline.
        Assert.Matches(@"^0\.\d seconds of sound\n$", ChatLines()[0]);
        Assert.Equal("You said: " + ChatLines()[0].TrimEnd('\n'), ChatLines()[1]);
        Assert.Matches(VolumeText, Find<Text>("VolumeImageText").text);
        // Trimmed and resampled: the header says 16 kHz.
        Assert.Contains("finalFrequency: 16000", output.ToString());
    }

    [Fact]
    public void PlaybackPlaysTheRecordingThenTheReply()
    {
        ReachGameplayWithMicrophone();
        host.Do("down GamePlayButton");
        host.Do("wait 0.5");
        host.Do("up GamePlayButton");
        WaitUntil(() => ChatLines().Length == 2);
        AudioSource recording = Find<AudioSource>("UserRequestAudio");
        AudioSource reply = Find<AudioSource>("LexResponseAudio");
        host.Do("click PlaybackButton");
        // Right after the click only the recording plays; the reply starts only once the recording
        // has stopped and one more frame has run.
        Assert.True(recording.isPlaying && !reply.isPlaying);
        WaitUntil(() => !recording.isPlaying);
        host.Frame();
        Assert.True(reply.isPlaying);
    }

    [Fact]
    public void SettingsShowTheFontAndRestyleTheChatLines()
    {
        host.Do("click Page1TextOnly");
        host.Do("type hello");
        WaitUntil(() => ChatLines().Length == 2);
        // Font size of the first chat line before any change, used as the baseline below.
        int size = ChatTexts()[0].fontSize;

        host.Do("click SettingsButton");
        Assert.True(Shown("SettingsScreen"));
        Dropdown fonts = Find<Dropdown>("FontDropdown");
        Assert.Equal(ChatTexts()[0].font.name, fonts.options[fonts.value].text);
        host.Do("click LargerTextButton");
        Assert.All(ChatTexts(), line => Assert.True(line.fontSize > size));
        host.Do("click SmallerTextButton");
        host.Do("click SmallerTextButton");
        Assert.All(ChatTexts(), line => Assert.True(line.fontSize < size));
        // Picks the dropdown option at index 1.
        host.Do("choose 1");
        Assert.All(ChatTexts(), line => Assert.Equal(fonts.options[1].text, line.font.name));
        host.Do("click HideSettingsButton");
        Assert.False(Shown("SettingsScreen"));

        WaitUntil(() => Find<InputField>("ChatBox").interactable);
        host.Do("type again");
        WaitUntil(() => ChatLines().Length == 4);
        // One larger step and two smaller steps leave a net of one step down; size - 2 means each
        // click changes the size by 2 points, and new lines get the same font and size.
        Assert.All(ChatTexts(), line => Assert.Equal((fonts.options[1].text, size - 2), (line.font.name, line.fontSize)));
    }

    [Fact]
    public void ThreeTabsTurnOnAccessibilityAndSpaceOrTapsTalkFromTheFocus()
    {
        host.Do("key tab");
        host.Do("key tab");
        // Two tabs are not enough; the third turns accessibility on.
        Assert.False(UAP_AccessibilityManager.IsEnabled());
        host.Do("key tab");
        Assert.True(UAP_AccessibilityManager.IsEnabled());

        ReachGameplayWithMicrophone();
        // After reaching gameplay the accessibility focus is on the talk button.
        Assert.Equal("GamePlayButton", UAP_AccessibilityManager.GetCurrentFocusObject().name);
        host.Do("keydown space");
        host.Do("wait 0.5");
        host.Do("keyup space");
        WaitUntil(() => ChatLines().Length == 2);
        // A short pause between the two turns; the second turn is made by two "tap2" commands 0.5
        // s apart.
        host.Do("wait 0.3");
        host.Do("tap2");
        host.Do("wait 0.5");
        host.Do("tap2");
        WaitUntil(() => ChatLines().Length == 4);
    }

    [Fact]
    public void TabsAMinuteApartStartTheCountAgain()
    {
        AVTest avTest = Find<AVTest>("Main Camera");
        // Two tabs counted, the last window opened 62 seconds ago.
        typeof(AVTest).GetField("lastTab", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(avTest, DateTime.UtcNow.AddSeconds(-62));
        typeof(AVTest).GetField("tabCount", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(avTest, 2);
        // This third tab must not turn accessibility on; the count is reset instead, and the reset
        // is printed.
        host.Do("key tab");
        Assert.False(UAP_AccessibilityManager.IsEnabled());
        Assert.Contains("Resetting tab count", output.ToString());
    }
}
