using System;
using System.CodeDom;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System.Threading;

/// <summary>
/// Must be created on the Unity main thread, because the captured SynchronizationContext is used to
/// run the Microphone calls.
/// </summary>
public class SingleMicrophoneCapture {
    private readonly SynchronizationContext synchronizationContext;
    
    // Although we could use Application.SamplingRate here, we actually use lower sampling rate to display
    // to save processing
    private int targetFreq = 16000;
    private bool micConnected = false;
    private int minFreq;
    private int maxFreq;
    private AudioSource recordingAudioSource;

    public event EventHandler microphoneEnabled;

    public SingleMicrophoneCapture() {
        // SynchornizationContext is available within MonoBehaviors run on the main thread
        synchronizationContext = SynchronizationContext.Current;
    }

    public void EnableMicrophone(AudioSource recordingAudioSource) {
        if (Microphone.devices.Length == 0) {
            Debug.LogWarning("Microphone not connected!");
            return;
        }
        micConnected = true;
        // Unity reports 0 and 0 when the device supports any rate; then the 16000 default is kept.
        Microphone.GetDeviceCaps(null, out minFreq, out maxFreq);
        Debug.Log("Microphone connected! minFreq: " + minFreq + ", maxFreq: " + maxFreq);

        if (minFreq != 0 || maxFreq != 0) {
            targetFreq = maxFreq;
        }

        this.recordingAudioSource = recordingAudioSource;

        Debug.Log("EnableMicrophone...Sampling at: " + targetFreq);

        // Save RecordButton.Update() thread and perform start/stop operations on main thread
        // Mic->Start() must be run on the main UI thread
        synchronizationContext.Post(new SendOrPostCallback((o) => {
            Debug.Log("Microphone start...");
            // Starts and ends the microphone at once, which only prepares the device, so a later
            // Microphone.Start returns sooner.
            Microphone.Start(null, true, 1, targetFreq);
            Microphone.End(null);
            Debug.Log("Microphone started.");
            microphoneEnabled?.Invoke(this, new EventArgs());
        }), null);

        Debug.Log("EnableMicrophone Queued...");
    }

    public void StartRecording() {
        Debug.Log("StartRecording in Progress");
        if (!micConnected) {
	    Debug.Log("MIC NOT CONNECTED!!!!");
            return;
        }

        // Do not call Microphone.Start() if it is  already recording
        if(!Microphone.IsRecording(null)) {
	        // Stop any text-based speech playback before recording
	        UAP_AccessibilityManager.StopSpeaking();
	        Debug.Log("Before Microphone.Start");
            // Not looping, so a recording stops at 10 seconds.
            recordingAudioSource.clip = Microphone.Start(null, false, 10, targetFreq);
            // Busy-waits on the calling thread until the first samples arrive, which blocks the
            // frame until then.
            while (Microphone.GetPosition(null) <= 0) { }
            Debug.Log("After Microphone.Start");
        }
    }

    public RecordingData StopRecording() {
        Debug.Log("StopRecording in progress");

        var position = Microphone.GetPosition(null);
        Debug.Log("Microphone Position: " + position);
        Microphone.End(null);

        var audioClip = recordingAudioSource.clip;

        // Do not bother reading data beyond the part that was recorded and limit recording duration
        if (position == 0) {
            position = audioClip.samples;
        }

        // Only the recorded part after the skipped start below is read; a shorter press is read whole.
        int skipSamples = (int)(audioClip.frequency * 0.1);
        if (position <= skipSamples) {
            skipSamples = 0;
        }
        var soundData = new float[(position - skipSamples) * audioClip.channels];

        var recordingData = new RecordingData();
        recordingData.channelCount = audioClip.channels;
        recordingData.samples = soundData;
        recordingData.frequency = audioClip.frequency;
        // Skip first 0.1 second of recording to avoid Mic popping sound
        // https://forum.unity.com/threads/microphone-popping.546688/
        audioClip.GetData(recordingData.samples, skipSamples);
        return recordingData;
    }
}
