using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using UnityEngine.Events;
using System.Threading.Tasks;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

/// <summary>
/// Push-to-talk button: pointer, spacebar or two-finger tap start recording, and release or a
/// second tap stops it and hands the converted WAV to listeners through recordingCaptured.
/// </summary>
public class RecordButton: MonoBehaviour, IPointerDownHandler, IPointerUpHandler {
    public GameObject cameraObject;

    public GameObject textOutput;
    public GameObject textInput;

    private AVTest avTest;

    /// <summary>
    /// Set when a captured recording is handed off and cleared only by InteractionFinished, so the
    /// button stays non-interactable until the consumer calls it.
    /// </summary>
    private bool interactionInProgress = false;

    // This sample rate, in Hz, is the rate the recording is converted to
    // and the one the mime type tells the Lex client. If it's changed, the
    // mime type follows it, in the constructor.
    private int finalSampleRate = 16000; //Optimal sample rate for amazon lex

    private LexManager lexManager;

    private Button button;
    private Text textComponent;

    // Variables for Hold to Talk via Spacebar
    private bool holdToTalkEngaged;
 
    // Variables for Hold to Talk via Switch Control
    private bool accessibilityButtonWasdown;

    public event EventHandler<ButtonStateChange> buttonStateChange;
    public event EventHandler stopAudio;
    public event EventHandler<RecordingInfo> recordingCaptured;

    private AudioSource startRecordingAudio;
    private AudioSource stopRecordingAudio;

    private ButtonState currentButtonState;

	private string mimeType;

	/// <summary>
	/// The mime type follows finalSampleRate, so both must change together or the service is told a
	/// rate that doesn't match the stream.
	/// </summary>
	public RecordButton() {
        if (finalSampleRate == 16000) {
            this.mimeType = "audio/x-l16; sample-rate=16000";
        } else if (finalSampleRate == 8000) {
            this.mimeType = "audio/lpcm; sample-rate=8000; sample-size-bits=16; channel-count=1; is-big-endian=false";
        } else {
            this.mimeType = "audio/x-l16; sample-rate=" + finalSampleRate;
        }
	}

    /// <summary>
    /// maxAbsValue is expected in 0..1; for example 0.42 fills 42% of the bar, shows yellow and
    /// reads "42 Percent Volume (fair)".
    /// </summary>
    public static void SetVolume (Image image, Text volumeValue, float maxAbsValue) {
        image.fillAmount = maxAbsValue;
        string labelString = ((int)(maxAbsValue * 100.0f)).ToString() + " Percent Volume";
        string quality = ""; 
        if (image.fillAmount < 0.25f) {
            image.color = Color.red;
            quality = " (poor)";
        } else if (image.fillAmount < 0.5) {
            image.color = Color.yellow;
            quality = " (fair)";
        } else {
            image.color = Color.green;
            quality = " (good)";
        }
        volumeValue.text = labelString + quality;
    }

    public ButtonState buttonState {
        get {
            return this.currentButtonState;
        }
    }

    void Start() {
        UAP_AccessibilityManager.RegisterOnTwoFingerSingleTapCallback(TwoFingerSingleTap);

        this.button = GetComponent<Button>();
        this.textComponent = GetComponentInChildren<Text>();

        startRecordingAudio = transform.Find("StartAudio").GetComponent<AudioSource>();
        stopRecordingAudio = transform.Find("EndAudio").GetComponent<AudioSource>();

        var accessibilityLabel = GetComponent<UAP_BaseElement>();
        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.WindowsPlayer) {
            accessibilityLabel.m_Hint = "Hold the spacebar to start recording and release it to stop";
        } else {
            accessibilityLabel.m_Hint = "Two finger tap to start recording and two finger tap again to stop";
        }

        avTest = cameraObject.GetComponent<AVTest>();

        lexManager = GameObject.Find("LexManager").GetComponent<LexManager>();

        button.onClick.AddListener(ButtonClick);
    }

    /// <summary>
    /// A two-finger tap toggles between start and stop, because a tap has no release;
    /// accessibilityButtonWasdown remembers which of the two comes next.
    /// </summary>
    void TwoFingerSingleTap() {
        if( UAP_AccessibilityManager.IsActive() ) {
            GameObject focused = UAP_AccessibilityManager.GetCurrentFocusObject();
            // Acts only when the screen-reader focus is on this button, so taps meant for other
            // elements don't start a recording.
            if((focused != null) && (focused.GetComponent<RecordButton>() == this)) {
                if( accessibilityButtonWasdown ) {
                    Debug.Log("Hold to talk: Stop");
                    OnPointerUp(null);
                    accessibilityButtonWasdown = false;
                } else {
                    Debug.Log("Hold to talk: Start");
                    OnPointerDown(null);
                    accessibilityButtonWasdown = holdToTalkEngaged;
                }
            }
        }
    }

    void Update() {

        // Support Hold to Talk using the Spacebar
        if(UAP_AccessibilityManager.IsActive()) {
            GameObject focused = UAP_AccessibilityManager.GetCurrentFocusObject();
            if((focused != null) && (focused.GetComponent<RecordButton>() == this)) {
                if(Input.GetKeyDown("space")) {
                    Debug.Log("Hold to talk: Start");
                    OnPointerDown(null);
                } else if(Input.GetKeyUp("space")) {
                    Debug.Log("Hold to talk: Stop");
                    OnPointerUp(null);
                }
            }
        }

        // The state is derived anew each frame, and listeners hear of it only when it changes, not
        // on every frame.
        ButtonState newButtonState;
        if (interactionInProgress) {
            button.interactable = false;
            textComponent.text = "thinking...";
            newButtonState = ButtonState.Thinking;
        } else {
            this.button.interactable = true;
            if (holdToTalkEngaged) {
                textComponent.text = "Listening...";
                newButtonState = ButtonState.Listening;
            } else {
                textComponent.text = "Hold to Talk";
                newButtonState = ButtonState.Waiting;
            }
        }
        if (currentButtonState != newButtonState) {
            buttonStateChange?.Invoke(this, new ButtonStateChange(newButtonState));
            currentButtonState = newButtonState;
        }
    }

    /// <summary>
    /// Passing null is allowed, because keyboard and tap paths call this with no pointer event.
    /// </summary>
    public void OnPointerDown(PointerEventData pointerEventData) {

        // While a recording is being processed the button is non-interactable, so a new press is
        // ignored.
        if (!button.interactable) {
            return;
        }

        Debug.Log("OnPointerDown: " + button.name);

        holdToTalkEngaged = true;

        // Any audio still playing is stopped first so that it isn't picked up by the microphone.
        stopAudio?.Invoke(this, new EventArgs());

        if (!interactionInProgress) {
			// The coroutine runs on its own and this method doesn't wait for it, so recording
			// starts right away.
			StartCoroutine(SuspendFor(0.3f));
			if (holdToTalkEngaged) {
                avTest.capture.StartRecording();
                startRecordingAudio.Play();
            } else {
                Debug.Log("Button not down, aborting recording");
			}
		}
    }

    //
    // After played finished callback
    //
    // https://answers.unity.com/questions/1202994/playscheduled-or-play-a-sound-after-another-sound.html
    //
    IEnumerator AfterPlayed(AudioSource audioSource, Action action)
    {
        yield return new WaitWhile(() => audioSource.isPlaying); // Please note that isPlaying is false also when the audio clip is paused!
        action.Invoke();
    }

    IEnumerator SuspendFor(float seconds)
    {
        yield return new WaitForSeconds(seconds);
    }

    /// <summary>
    /// async void: the conversion runs off the main thread, and every failure is reported through
    /// recordingCaptured with an error message instead of being thrown.
    /// </summary>
    public async void OnPointerUp(PointerEventData pointerEventData) {

        // Also returns when a recording is still being processed, so a second release can't stop
        // or hand off twice, and when the press was ignored, so no recording is stopped that never
        // started.
        if (!button.interactable || !holdToTalkEngaged) {
            Debug.Log("OnPointerUp: Not interactable");
            return;
        }

        Debug.Log("OnPointerUp");

        holdToTalkEngaged = false;

        StartCoroutine(SuspendFor(0.25f));

        // The capture is stopped before the stop sound plays, so the cue isn't recorded.
        RecordingData recordingData = avTest.capture.StopRecording();

        stopRecordingAudio.Play();

        if (recordingData != null) {

            // Set before the await so that Update shows "thinking..." and disables the button
            // during the conversion.
            interactionInProgress = true;

            try {
                // Use an async thread to perform the SavWav.GetStream()
                var wavStreamInfo = await Task.Run(() => { 
                    return SavWav.GetStream(recordingData.samples, recordingData.channelCount, 
                                            recordingData.frequency, finalSampleRate, true);
                });

                recordingCaptured?.Invoke(this, new RecordingInfo(this.mimeType, wavStreamInfo.wavStream, wavStreamInfo.maxAbsFloatValue));
            } catch (Exception e) {
                string msg = "(" + e.GetType() + ":" + e.Source + "): " + e.Message;
                Debug.Log("Exception while processing recording: " + msg);
                recordingCaptured?.Invoke(this, new RecordingInfo(msg));
            }
        } else {
            Debug.Log("OnPointerUp NO RECORDING DATA");
            InteractionFinished();
        }
        Debug.Log("OnPointerUp done");
        return;
    }

    public void InteractionFinished() {
        interactionInProgress = false;
    }

    public void ButtonClick() {
        if( UAP_AccessibilityManager.IsActive() ) {
            Debug.Log("Accessible click");
        }
    }
}

public class WavStreamInfo {
    public Stream wavStream;
    public float maxAbsFloatValue;
    public WavStreamInfo (Stream wavStream, float maxAbsFloatValue) {
        this.maxAbsFloatValue = maxAbsFloatValue;
        this.wavStream = wavStream;
    }
}

/// <summary>
/// Builds 16-bit PCM little-endian WAV data from Unity float samples in -1..1, with optional
/// silence trimming and resampling.
/// </summary>
public static class SavWav {

    class WavHeader {
        public string riff;          //  4 bytes "RIFF" text, Literally, the letters "RIFF", which signifies the start of a RIFF wrapper, and that this is a RIFF file.
        public uint chunkSize;       //  4 bytes (32 bit integer), The size of the entire file in bytes minus 8 bytes for the two fields not included in this count: ChunkID and ChunkSize.
        public string wave;          //  4 bytes (32 bit integer),  Literally, the letters "WAVE", which signifies that this file contains audio.
        public string fmt;           //  4 bytes, The literal letters "fmt " (note the trailing space), which is the mnemonic for the format chunk.
        public uint subChunk1;       //  4 bytes (32 bit integer), The rest of the format chunk. The size of the rest of the Subchunk which follows this number.
        public ushort audioFormat;   //  2 bytes (16 bit integer), Audio format 1=PCM,6=mulaw,7=alaw, 257=IBM Mu-Law, 258=IBM A-Law, 259=ADPCM
        public ushort numChannels;   //  2 bytes (16 bit integer), Number of Channels 1=Mono 2=Sterio
        public uint sampleRateInHz;  //  4 bytes (32 bit integer), Sample Rate, e.g., 44100, the sample rate of the audio
        public uint byteRate;        //  4 bytes (32 bit integer), Byte Rate = SampleRate * NumChannels * (BitsPerSample / 8)
        public ushort blockAlign;    //  2 bytes (16 bit integer), Block Align = NumChannels * BitsPerSample/8
        public ushort bitsPerSample; //  2 bytes (16 bit integer), Bits Per Sample 8bit = 8, 16bit = 16
        public string data;          //  4 bytes, The literal letters "data", indicating the start of the data chunk of the file.
        public uint subChunk2;       //  4 bytes (32 bit integer), The size of the data in bytes, after this number.

        public WavHeader() {}
    };

    class SampleProvider : NAudio.Wave.ISampleProvider {
        // From NAudio documentation:
        //  WaveFormat is immutable, you need to fix these in the constructor AFTER
        //  calling CreateCustomFormat if you wish to modify the defaults

        //  WARNING: if writing to a WAV file
        //  The WaveFileWriter will always write WAV files as IEEE floating point.
        //  If you pass in an input source to be written which is not IEEE floating point,
        //  it will be silently upconverted for you. If you wish to write PCM data
        //  you should use a Wave16ToFloatProvider instead, which is the class previously
        //  used by WaveRecorder for its WAV file output.

        // Summary of private fields in WaveFormat:
        //  private WaveFormatEncoding waveFormatTag;       PCM, float32
        //  private short channels;                 1 or 2
        //  private short blockAlign;               4 bytes (float32) * channels
        //  private int averageBytesPerSecond;      should be bufferSampleRate * blockAlign
        //  private short bitsPerSample;            Number of bits for each sample in input buffer, 32
        //  private short extraSize;                should be 0
        private float[] buffer;
        /// <summary>
        /// Reports 32-bit float frames; blockAlign is 4 bytes per channel, e.g. 8 bytes for stereo.
        /// </summary>
        private NAudio.Wave.WaveFormat format;
        /// <summary>
        /// Read walks from startOfSamplesIndex up to and including the end index passed in, which
        /// is kept one past it, in endOfSamplesIndex.
        /// </summary>
        private int position = -1;
        private int startOfSamplesIndex = -1;
        private int endOfSamplesIndex = -1;

        public SampleProvider(float[] buffer, int bufferSampleRate, int channelCount, int startOfSamplesIndex, int endOfSamplesIndex) {
            this.position = startOfSamplesIndex;
            this.startOfSamplesIndex = startOfSamplesIndex;
            this.endOfSamplesIndex = endOfSamplesIndex + 1;
            this.buffer = buffer;
            short blockAlign = (short)(4 * channelCount);
            this.format = NAudio.Wave.WaveFormat.CreateCustomFormat(NAudio.Wave.WaveFormatEncoding.IeeeFloat, 
                                                                    bufferSampleRate, 
                                                                    (short)channelCount, 
                                                                    bufferSampleRate * blockAlign, 
                                                                    blockAlign, 
                                                                    32);
            Debug.Log("SampleProvider: position: " + this.position + " startOfSamplesIndex: " + this.startOfSamplesIndex + " endOfSamplesIndex: " + this.endOfSamplesIndex);
        }

        public NAudio.Wave.WaveFormat WaveFormat {
            get {
                return format;
            }
        }

        /// <summary>
        /// Returns 0 when the end is reached, which is what ends the read loop in RealDownsample.
        /// </summary>
        public int Read(float[] buffer, int offset, int sampleCount) {

            // Avoid exceeding the end of samples
            if (this.position + sampleCount > this.endOfSamplesIndex) {
                sampleCount = this.endOfSamplesIndex - this.position;
            }

            Array.Copy(this.buffer, this.position, buffer, offset, sampleCount);
            this.position += sampleCount;

            return sampleCount;
        }
    }

    private const int HeaderSize = 44;
    /// <summary>
    /// Floats are scaled by 32767 on writing, but ByteArrayToFloatArray divides by 32768 on
    /// reading, so a round trip comes back a little smaller.
    /// </summary>
    private const float RescaleFactor = 32767.0f; //signed 16 bit can hold up to 32767

    /// <summary>
    /// An exportSampleRate of 0 means no resampling and uses the recording's own frequency.
    /// </summary>
    public static WavStreamInfo GetStream(float[] samples, int channelCount, int frequency, int exportSampleRate, bool trim = false) {

        if (exportSampleRate == 0) {
            exportSampleRate = frequency;
        }

        byte[] wavBytes;
        int length;
        float maxAbsFloatValue;

        wavBytes = GetWav(samples, channelCount, frequency, exportSampleRate, out length, out maxAbsFloatValue, trim);

        Debug.Log("Length of wav format of recording: " + wavBytes.Length);

        return new WavStreamInfo(new MemoryStream(wavBytes), maxAbsFloatValue);
    }

    public static void Save(string filename, float[] samples, int channelCount, int frequency, int exportSampleRate = 0, bool trim = false) {

        if (exportSampleRate == 0) {
            exportSampleRate = frequency;
        }

        // The extension check ignores case, so "a.WAV" is kept as it is while "a" becomes "a.wav".
        if (!filename.ToLower().EndsWith(".wav")) {
            filename += ".wav";
        }

        var filepath = Path.Combine(Application.persistentDataPath, filename);

        // Creates any subfolders named in filename under persistentDataPath.
        Directory.CreateDirectory(Path.GetDirectoryName(filepath));

        using (var fileStream = new FileStream(filepath, FileMode.Create)) {
            using (var writer = new BinaryWriter(fileStream)) {
                byte[] wavBytes;
                int length;
                float maxAbsFloatValue;

                wavBytes = GetWav(samples, channelCount, frequency, exportSampleRate, out length, out maxAbsFloatValue, trim);

                writer.Write(wavBytes, 0, length);
            }
        }
    }

    /// <summary>
    /// Reads little-endian 16-bit samples starting at offset, and an odd trailing byte is dropped.
    /// On big-endian hosts the bytes are swapped in place, so the caller's array changes.
    /// </summary>
    public static float[] ByteArrayToFloatArray(byte[] array, int offset = 0) {
        float[] arrFloat = new float[(array.Length - offset)/2];

        for (int i = 0; i < arrFloat.Length; i++) {
            // NOTE: Depending on the Unity Editor platform
            // https://docs.unity3d.com/ScriptReference/BitConverter-IsLittleEndian.html
            if (!BitConverter.IsLittleEndian) {
                Array.Reverse(array, offset + i * 2, 2);
            }

            // convert to float

            // Might not be able to return value exactly the same as Unity
            // https://answers.unity.com/questions/874010/short-to-float-info-loss.html
            Int16 value = (BitConverter.ToInt16(array, offset + i*2));
            arrFloat[i] = value / 32768f;
        }
        return arrFloat;
    }

    public static byte[] GetWav(float[] samples, int channelCount, int frequency, int exportSampleRate, out int length, out float maxAbsFloatValue, bool trim=false) {

        // Need to pass in the processed maxAbsFloat value to facilitate correct volume display

        int samplesAfterTrimming;
        byte[] wavBytes = ConvertAndWrite(samples, channelCount, frequency, exportSampleRate, out length, out samplesAfterTrimming, out maxAbsFloatValue, trim);
        // The header fills the first 44 bytes that ConvertAndWrite left empty, so it has to be
        // written after the conversion.
        WriteHeader(wavBytes, (uint)channelCount, (uint)exportSampleRate, (uint)length, (uint)samplesAfterTrimming);

        return wavBytes;
    }

    /// <summary>
    /// Finds the first and last frames that would not round to 0 at 16 bits. If every frame is
    /// silent, start stays 0 and end stays at the last index, so nothing is trimmed.
    /// </summary>
    private static void TrimSample(float[] samples, int channelCount, out int start, out int end) {
        int                 startTmp;
        bool                foundNonZero;
        int                 endTmp;
        int                 totalSamples = samples.Length;
        short               shortData;

        start = 0;
        end = totalSamples - 1;

        startTmp = 0;
        foundNonZero = false;
        while (startTmp < totalSamples) {
            foundNonZero = false;
            // Go through all channel data interleaved
            for (int i = 0; i < channelCount; i++) {
                // Frames are interleaved and the scan moves one whole frame, channelCount values,
                // at a time.
                shortData = (short)(samples[startTmp + i] * RescaleFactor);
                if (shortData != 0) {
                    foundNonZero = true;
                    break;
                }
            }
            if (foundNonZero) {
                start = startTmp;
                break;
            }
            startTmp += channelCount;
        }

        endTmp = totalSamples - 1;
        foundNonZero = false;

        while (endTmp >= 0) {
            foundNonZero = false;
            // Go through all channel data interleaved
            for (int i = 0; i < channelCount; i++) {
                // Counts back from the last value, so end points at the last value of a frame, not
                // its first.
                shortData = (short)(samples[endTmp - i] * RescaleFactor);
                if (shortData != 0) {
                    foundNonZero = true;
                    break;
                }
            }
            if (foundNonZero) {
                end = endTmp;
                break;
            }
            endTmp -= channelCount;
        }

        Debug.Log("TrimSample: start: 0, startFinal: " + start + " end: " + (samples.Length - 1) + " endFinal: " + end);
        return;
    }

    private static byte[] ConvertAndWrite(float[] samples, int channelCount, int frequency, int exportSampleRate, out int length, out int samplesAfterTrimming, out float maxAbsFloatValue, bool trim) {

        int startOfSamples = 0;
        int endOfSamples = samples.Length-1;

        if (trim) {
            TrimSample(samples, channelCount, out startOfSamples, out endOfSamples);
        }

        int startIndexDownsampled;
        int endIndexDownsampled;

        float[] buffer = downsampleBuffer(samples, channelCount, startOfSamples, endOfSamples, out startIndexDownsampled, out endIndexDownsampled, frequency, exportSampleRate);
        // Convert trimmed samples indices for downsampled data
        samplesAfterTrimming = endIndexDownsampled - startIndexDownsampled + 1;

        // Two bytes per sample after the 44-byte header.
        Byte[] bytes = new Byte[samplesAfterTrimming * 2 + HeaderSize];

        int i = HeaderSize;

        maxAbsFloatValue = 0.0f;
        short minShortValue = 32000;
        short maxShortValue = -32000;
        // The min and max start from buffer[0] and not from startIndexDownsampled, so an untrimmed
        // first value can still affect the peak.
        float maxFloatValue = buffer[0];
        float minFloatValue = buffer[0];

        for (int j = startIndexDownsampled; j <= endIndexDownsampled; j++) {
            if (buffer[j] > maxFloatValue) {
                maxFloatValue = buffer[j];
            }
            if (buffer[j] < minFloatValue) {
                minFloatValue = buffer[j];
            }
            // The cast drops the fraction, so 0.5 gives 16383. Values beyond 1 are clipped first, so
            // the cast can't wrap.
            short shortIntFromFloat = (short)(Math.Clamp(buffer[j], -1f, 1f) * RescaleFactor);
            if (shortIntFromFloat > maxShortValue) {
                maxShortValue = shortIntFromFloat;
            }
            if (shortIntFromFloat < minShortValue) {
                minShortValue = shortIntFromFloat;
            }
            // Written little-endian, low byte first, as WAV requires.
            bytes[i++] = (byte)shortIntFromFloat;
            bytes[i++] = (byte)(shortIntFromFloat >> 8);
        }

        Debug.Log("Highest: " + maxFloatValue + ", Lowest: " + minFloatValue);
        Debug.Log("Highest: " + maxShortValue + ", Lowest: " + minShortValue);

        length = i;

        Debug.Log("Initial Samples: " + samples.Length + " Final Samples: " + samplesAfterTrimming + 
                  " Reported length of wav file in bytes: " + length +
                  " initialFrequency: " + frequency + " finalFrequency: " + exportSampleRate + " ");

        // The peak is the larger of |min| and max, so a loud negative swing counts as loud; e.g.
        // min -0.8 and max 0.3 give 0.8.
        float absMinFloat = Math.Abs(minFloatValue);
        if (absMinFloat > maxFloatValue) {
            maxAbsFloatValue = absMinFloat;
        } else {
            maxAbsFloatValue = maxFloatValue;
        }
        return bytes;
    }

    private static float[] RealDownsample(float[] processingData, int bufferSampleRate, int finalSampleRate,
                                          int channelCount, int startIndex, int endIndex) {

        var sampleProvider = new SampleProvider(processingData, bufferSampleRate, channelCount, startIndex, endIndex);
        var resampler = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(sampleProvider, finalSampleRate);

        // The capacity is only a starting size; AverageBytesPerSecond is used as a buffer length,
        // not as a byte count.
        List<float> resampled = new List<float>(resampler.WaveFormat.AverageBytesPerSecond);
        float[] buffer = new float[resampler.WaveFormat.AverageBytesPerSecond];

        while (true) {
            int count = resampler.Read(buffer, 0, buffer.Length);
            if (count == 0) {
                break;
            } else {
                var part = new ArraySegment<float>(buffer, 0, count);
                resampled.AddRange(part);
            }
        }

        return resampled.ToArray();
    }

    /// <summary>
    /// After resampling, the trimmed range is the whole new array, so the returned indices are
    /// 0..Length-1.
    /// </summary>
    private static float[] downsampleBuffer(float[] buffer, int channelCount, int startIndex, int endIndex, out int newStartIndex, out int newEndIndex, int bufferSampleRate , int finalSampleRate) {

        if (finalSampleRate == bufferSampleRate) {
            // Return original samples
            newStartIndex = startIndex;
            newEndIndex = endIndex;
            return buffer;
        }

        // Need to downsample or upsample
        float[] downSampled = RealDownsample(buffer, bufferSampleRate, finalSampleRate, channelCount, startIndex, endIndex);
        // New samples always starts at index 0
        newStartIndex = 0;
        newEndIndex = downSampled.Length-1;
        return downSampled;
    }

    private static void AddDataToBuffer(byte[] buffer, ref uint offset, byte[] addBytes) {
        foreach (byte nextByte in addBytes) {
            buffer[offset++] = nextByte;
        }
    }

    /// <summary>
    /// length is the full byte count including the header, so the RIFF size is length - 8. The data
    /// size is samples * 2, which matches 16-bit data only when samples counts every interleaved
    /// value.
    /// </summary>
    private static void WriteHeader(byte[] wavBytes, uint channelsIn, uint sampleRate, uint length, uint samples) {

        ushort channels = (ushort)channelsIn;
        uint offset = 0;

        byte[] riff = System.Text.Encoding.UTF8.GetBytes("RIFF");
        AddDataToBuffer(wavBytes, ref offset, riff);

        byte[] chunkSize = BitConverter.GetBytes(length - 8);
        AddDataToBuffer(wavBytes, ref offset, chunkSize);

        byte[] wave = System.Text.Encoding.UTF8.GetBytes("WAVE");
        AddDataToBuffer(wavBytes, ref offset, wave);

        byte[] fmt = System.Text.Encoding.UTF8.GetBytes("fmt ");
        AddDataToBuffer(wavBytes, ref offset, fmt);

        byte[] subChunk1 = BitConverter.GetBytes((uint)16);
        AddDataToBuffer(wavBytes, ref offset, subChunk1);

        byte[] audioFormat = BitConverter.GetBytes((ushort)1);
        AddDataToBuffer(wavBytes, ref offset, audioFormat);

        byte[] numChannels = BitConverter.GetBytes(channels);
        AddDataToBuffer(wavBytes, ref offset, numChannels);

        byte[] sampleRateInHz = BitConverter.GetBytes(sampleRate);
        AddDataToBuffer(wavBytes, ref offset, sampleRateInHz);

        // For example, 16000 Hz mono at 2 bytes per sample gives 32000 bytes per second.
        byte[] byteRate = BitConverter.GetBytes(sampleRate * channels * 2); // sampleRate * bytesPerSample * number of channels
        AddDataToBuffer(wavBytes, ref offset, byteRate);

        ushort blockAlign = (ushort) (channels * 2);
        AddDataToBuffer(wavBytes, ref offset, BitConverter.GetBytes(blockAlign));

        ushort bps = 16;
        byte[] bitsPerSample = BitConverter.GetBytes(bps);
        AddDataToBuffer(wavBytes, ref offset, bitsPerSample);

        byte[] datastring = System.Text.Encoding.UTF8.GetBytes("data");
        AddDataToBuffer(wavBytes, ref offset, datastring);

        byte[] subChunk2 = BitConverter.GetBytes(samples * 2);
        AddDataToBuffer(wavBytes, ref offset, subChunk2);

        // Check header data
        ReadWavHeader(wavBytes);
        return;
    }

    private static string ReadUtf8FromBuffer(byte[] buffer, ref int offset, int byteCount) {
        // https://docs.microsoft.com/en-us/dotnet/api/system.text.encoding?view=net-5.0
        string retString = System.Text.Encoding.UTF8.GetString(buffer, offset, byteCount);
        offset = offset+byteCount;
        return retString;
    }

    private static int ReadInt32FromBuffer(byte[] buffer, ref int offset) {
        // https://docs.microsoft.com/en-us/dotnet/api/system.bitconverter.toint32?view=net-5.0#System_BitConverter_ToInt32_System_Byte___System_Int32_
        int retInt = BitConverter.ToInt32(buffer, offset);
        offset=offset+4;
        return retInt;
    }

    private static uint ReadUInt32FromBuffer(byte[] buffer, ref int offset) {
        // https://docs.microsoft.com/en-us/dotnet/api/system.bitconverter.toint32?view=net-5.0#System_BitConverter_ToInt32_System_Byte___System_Int32_
        uint retInt = BitConverter.ToUInt32(buffer, offset);
        offset=offset+4;
        return retInt;
    }

    private static ushort ReadUInt16FromBuffer(byte[] buffer, ref int offset) {
        // https://docs.microsoft.com/en-us/dotnet/api/system.bitconverter.toint32?view=net-5.0#System_BitConverter_ToInt32_System_Byte___System_Int32_
        ushort retInt = BitConverter.ToUInt16(buffer, offset);
        offset=offset+2;
        return retInt;
    }

    private static WavHeader ReadWavHeader(byte[] rawWavBytes) {
        WavHeader wavHeader = new WavHeader();
        int offset = 0;
        wavHeader.riff = ReadUtf8FromBuffer(rawWavBytes, ref offset, 4);
        wavHeader.chunkSize = ReadUInt32FromBuffer(rawWavBytes, ref offset);
        wavHeader.wave = ReadUtf8FromBuffer(rawWavBytes, ref offset, 4);
        wavHeader.fmt = ReadUtf8FromBuffer(rawWavBytes, ref offset, 4);
        wavHeader.subChunk1 = ReadUInt32FromBuffer(rawWavBytes, ref offset);
        wavHeader.audioFormat = ReadUInt16FromBuffer(rawWavBytes, ref offset);
        wavHeader.numChannels = ReadUInt16FromBuffer(rawWavBytes, ref offset);
        wavHeader.sampleRateInHz = ReadUInt32FromBuffer(rawWavBytes, ref offset);
        wavHeader.byteRate = ReadUInt32FromBuffer(rawWavBytes, ref offset);
        wavHeader.blockAlign = ReadUInt16FromBuffer(rawWavBytes, ref offset);
        wavHeader.bitsPerSample = ReadUInt16FromBuffer(rawWavBytes, ref offset);
        wavHeader.data = ReadUtf8FromBuffer(rawWavBytes, ref offset, 4);
        wavHeader.subChunk2 = ReadUInt32FromBuffer(rawWavBytes, ref offset);

        return wavHeader;
    }

    // Used to verify the correct data was being returned from Lex
    public static void PlayWavAudio(AudioSource playAudioSource, byte[] wavBytes) {
        WavHeader wavHeader = ReadWavHeader(wavBytes);

        Debug.Log("PlayWavAudio: Frequency: " + wavHeader.sampleRateInHz + " subChunk2: " + wavHeader.subChunk2);

        float[] floatArray = ByteArrayToFloatArray(wavBytes, HeaderSize);

        // Load float[] into an AudioClip
        AudioClip audioClip = AudioClip.Create("testSound", floatArray.Length, wavHeader.numChannels, (int)wavHeader.sampleRateInHz,false);
        audioClip.SetData(floatArray, 0);

        // Assign AudioClip to AudioSource
        playAudioSource.clip = audioClip;

        // Play Audio to verify it
        playAudioSource.Play();
        Debug.LogWarning("PlayWavAudio: playing");
    }
}
