using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The scene and the engine stand-in are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the example's scene with settings in a folder of its own and a microphone that hears a
/// tone, and captures what the game prints.
/// </summary>
public abstract class SceneFixture : IDisposable
{
    protected readonly Host host;
    protected readonly StringWriter output = new StringWriter();
    readonly TextWriter console = Console.Out;
    readonly string settings = Path.Combine(Path.GetTempPath(), "lexchat-tests-" + Guid.NewGuid());

    protected SceneFixture()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);
        // 0.3 s of silence, then a tone at half volume, heard at 22050 Hz.
        float[] heard = Enumerable.Range(0, 22050 * 3).Select(i => i < 6615 ? 0f : 0.5f * (float)Math.Sin(i * 0.1)).ToArray();
        SavWav.Save("microphone", heard, 1, 22050);
        Environment.SetEnvironmentVariable("MICROPHONE_WAV", Path.Combine(Application.persistentDataPath, "microphone.wav"));
        Console.SetOut(TextWriter.Synchronized(output));
        host = new Host();
    }

    public void Dispose()
    {
        Console.SetOut(console);
        Directory.Delete(settings, true);
    }

    protected static T Find<T>(string name)
    {
        GameObject found = GameObject.Find(name);
        Assert.True(found != null, name + " is not shown");
        return found.GetComponent<T>();
    }

    protected static bool Shown(string name)
    {
        return GameObject.Find(name) != null;
    }

    protected static Text[] ChatTexts()
    {
        return UnityEngine.Object.FindObjectsOfType<Text>().Where(text => text.name == "TextObject(Clone)").ToArray();
    }

    protected static string[] ChatLines()
    {
        return ChatTexts().Select(text => text.text).ToArray();
    }

    protected void WaitUntil(Func<bool> done, double seconds = 5)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end)
        {
            host.Frame();
        }
        Assert.True(done(), "timed out; the game printed:\n" + output);
    }

    protected void ReachPage3()
    {
        host.Do("click HeardButton");
        host.Do("click EnableMicrophoneButton");
        WaitUntil(() => Shown("Page3"));
        host.Frame();
    }

    protected void ReachGameplayWithMicrophone()
    {
        ReachPage3();
        host.Do("click HeardRepeatButton");
        host.Do("wait 0.1");
    }
}
