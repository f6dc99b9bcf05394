/// <summary>
/// Plain holder; nothing checks that samples, channelCount and frequency agree.
/// </summary>
public class RecordingData
{
    public float[] samples; // array of sampled audio data
    public int channelCount; // count of audio channels
    public int frequency; // sampling rate in Hz
}
