/*
 * Tests the WAV helpers, the Lex request call and the volume display directly, without a scene.
 * The WAV test writes a stream and a file, reads the file back and plays it; the Lex tests send
 * text, audio, silence and a failing request to one LexManager; the volume test feeds three levels
 * to the same bar and label.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>SavWav, LexManager.SendToLex and the volume display, through their public calls.</summary>
public class PartTests
{
    // 0.1 s of silence, 0.5 s of a tone peaking at 0.5, 0.1 s of silence, at 22050 Hz.
    static readonly float[] Tone = Enumerable.Range(0, 15435).Select(i => i < 2205 || i >= 13230 ? 0f : 0.5f * (float)Math.Sin(i * 0.1)).ToArray();

    /// <summary>
    /// Resets the engine so each test gets a fresh scene, then adds a LexManager with a fixed
    /// session id.
    /// </summary>
    static LexManager NewLexManager()
    {
        Engine.Reset();
        LexManager lexManager = new GameObject("LexManager").AddComponent<LexManager>();
        lexManager.sessionID = "test";
        return lexManager;
    }

    [Fact]
    public void WavIsTrimmedResampledSavedAndReadBack()
    {
        WavStreamInfo info = SavWav.GetStream(Tone, 1, 22050, 16000, true);
        // The stream is read as a MemoryStream to get its bytes.
        byte[] wav = ((MemoryStream)info.wavStream).ToArray();
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
        // In a RIFF header the sample rate sits at byte 24 and the chunk size at byte 4 is the
        // file length minus 8.
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
        Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
        // Only the half second of tone is left, at 16 kHz.
        Assert.InRange((wav.Length - 44) / 2, 7900, 8100);
        Assert.Equal(0.5f, info.maxAbsFloatValue, 2);

        string settings = Path.Combine(Path.GetTempPath(), "lexchat-tests-" + Guid.NewGuid());
        // A unique settings folder keeps the saved file away from other runs, and it is deleted at
        // the end.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);
        SavWav.Save("echo/kept", Tone, 1, 22050);
        string saved = Path.Combine(Application.persistentDataPath, "echo", "kept.wav");
        // Skips the 44-byte header; the 0.0001 tolerance covers 16-bit rounding, which is about
        // 0.00003 per step.
        float[] readBack = SavWav.ByteArrayToFloatArray(File.ReadAllBytes(saved), 44);
        Assert.Equal(Tone.Length, readBack.Length);
        Assert.All(Enumerable.Range(0, Tone.Length), i => Assert.Equal(Tone[i], readBack[i], 0.0001));

        AudioSource speaker = new GameObject("Speaker").AddComponent<AudioSource>();
        SavWav.PlayWavAudio(speaker, File.ReadAllBytes(saved));
        // Save keeps the original 22050 Hz and every sample, so the clip matches the tone exactly.
        Assert.Equal((22050, Tone.Length), (speaker.clip.frequency, speaker.clip.samples));
        Assert.True(speaker.isPlaying);
        Directory.Delete(settings, true);
    }

    [Fact]
    public async Task SendToLexTakesTextAndAudioTurns()
    {
        LexManager lexManager = NewLexManager();
        // A text turn passes an empty content type and no stream.
        LexInteraction text = await lexManager.SendToLex("", null, "hello");
        Assert.Equal(("hello", "You said: hello"), (text.request, text.response));
        Assert.Equal(16000, text.responseAudioClip.frequency);
        // "You said: hello" has 15 characters, so the reply clip is expected to last about 1 s at
        // 16 kHz.
        Assert.Equal("You said: hello".Length / 15f, text.responseAudioClip.length, 1);

        Stream recording = SavWav.GetStream(Tone, 1, 22050, 16000, true).wavStream;
        LexInteraction audio = await lexManager.SendToLex("audio/x-l16; sample-rate=16000", recording, "");
        Assert.Equal(("0.5 seconds of sound", "You said: 0.5 seconds of sound"), (audio.request, audio.response));

        // 16000 zeros are one second of silence, which gives an empty request.
        Stream silence = SavWav.GetStream(new float[16000], 1, 16000, 16000, true).wavStream;
        LexInteraction nothing = await lexManager.SendToLex("audio/x-l16; sample-rate=16000", silence, "");
        Assert.Equal("", nothing.request);
        Assert.False(lexManager.interactionInProgress);
    }

    [Fact]
    public async Task SendToLexGivesItsErrorTextWhenTheRequestFails()
    {
        LexManager lexManager = NewLexManager();
        bool stopped = false;
        lexManager.stopAudio += (sender, args) => stopped = true;
        // An audio content type with no stream makes the request fail; the reply carries the error
        // text, no clip, the stopAudio event fires and the in-progress flag is cleared.
        LexInteraction failed = await lexManager.SendToLex("audio/x-l16; sample-rate=16000", null, "");
        Assert.StartsWith("Sorry, an error occurred (", failed.response);
        Assert.Null(failed.responseAudioClip);
        Assert.False(lexManager.interactionInProgress);
        Assert.True(stopped);
    }

    [Fact]
    public void VolumeReadsPoorFairOrGood()
    {
        Engine.Reset();
        Image bar = new GameObject("VolumeImage").AddComponent<Image>();
        Text label = new GameObject("VolumeImageText").AddComponent<Text>();
        // Level 0.1 gives 10 percent, graded poor and coloured red; 0.42 is fair and yellow with
        // the fill equal to the level; 0.5 is already good and green.
        RecordButton.SetVolume(bar, label, 0.1f);
        Assert.Equal(("10 Percent Volume (poor)", Color.red), (label.text, bar.color));
        RecordButton.SetVolume(bar, label, 0.42f);
        Assert.Equal(("42 Percent Volume (fair)", Color.yellow, 0.42f), (label.text, bar.color, bar.fillAmount));
        RecordButton.SetVolume(bar, label, 0.5f);
        Assert.Equal(("50 Percent Volume (good)", Color.green), (label.text, bar.color));
    }
}
