// The host's part, which Unity plays for the real game: it builds the scene that the Unity project
// would load, runs about 60 frames a second and takes typed commands, one a line (see README.md).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Host
{
    public Host()
    {
        // The scene list, the coroutines and the loaded settings are static in Engine, so without
        // this reset a second Host would also find the objects made by the first.
        Engine.Reset();
        BuildScene();
        // This first frame calls Start on the scripts of active objects; scripts under the hidden
        // pages are started by the first frame after their page becomes active.
        Frame();
    }

    static GameObject Make(string name, GameObject parent = null)
    {
        GameObject made = new GameObject(name);
        // A null parent passes null through ?., which leaves the object at the root of the scene.
        made.transform.parent = parent?.transform;
        return made;
    }

    static T Make<T>(string name, GameObject parent = null) where T : Component
    {
        return Make(name, parent).AddComponent<T>();
    }

    /// <summary>A page shown or hidden through its CanvasGroup, as AVTest does.</summary>
    static GameObject Page(string name, GameObject parent, bool shown)
    {
        GameObject page = Make(name, parent);
        CanvasGroup group = page.AddComponent<CanvasGroup>();
        // The group's flags and the object's active flag are set together, so a hidden page is
        // both inactive, and so missed by Found, and marked not interactable.
        group.alpha = shown ? 1f : 0f;
        group.interactable = group.blocksRaycasts = shown;
        page.SetActive(shown);
        return page;
    }

    static Text Label(string name, GameObject parent, string text)
    {
        Text label = Make<Text>(name, parent);
        label.text = text;
        // The "Style." prefix is what StyleManager checks, so these labels get the game font and
        // size while other Text components keep their own.
        label.gameObject.tag = "Style.Text";
        return label;
    }

    /// <summary>An audio source with a blank clip of the given length.</summary>
    static AudioSource Sound(string name, GameObject parent, float seconds)
    {
        AudioSource source = Make<AudioSource>(name, parent);
        // Clips are mono at 16000 samples a second, so the length in samples is seconds times
        // 16000: 0.2 seconds gives 3200 samples, and Play then prints 0.20 seconds. A length under
        // one sample would make AudioClip.Create throw.
        source.clip = AudioClip.Create(name, (int)(seconds * 16000), 1, 16000, false);
        return source;
    }

    static Button RecordButtonOn(string name, GameObject parent, GameObject cameraObject)
    {
        // Each record button carries an Image, a UAP_BaseElement so the focus command can reach
        // it, a RecordButton pointed at the camera object, a child Text named after it with "Text"
        // added, and two 0.2-second child sources named StartAudio and EndAudio.
        Button button = Make<Button>(name, parent);
        button.gameObject.AddComponent<Image>();
        button.gameObject.AddComponent<UAP_BaseElement>();
        button.gameObject.AddComponent<RecordButton>().cameraObject = cameraObject;
        Make<Text>(name + "Text", button.gameObject);
        Sound("StartAudio", button.gameObject, 0.2f);
        Sound("EndAudio", button.gameObject, 0.2f);
        return button;
    }

    void BuildScene()
    {
        Make<LexManager>("LexManager");
        // The first font, Arial, is StyleManager's game font until another is chosen, and these
        // names match the dropdown options added below, since SetGameFont looks fonts up by name.
        Make<StyleManager>("StyleManager").fonts = new[] { new Font("Arial"), new Font("Verdana"), new Font("Courier New") };
        Make<AudioSource>("MicrophoneSource");
        AudioSource lexResponseAudio = Make<AudioSource>("LexResponseAudio");

        // One camera object carries AVTest and is handed to both record buttons and to ChatUI, so
        // they all share it.
        GameObject cameraObject = Make("Main Camera");
        AVTest avTest = cameraObject.AddComponent<AVTest>();
        avTest.talkingTestAudio = Sound("TalkingTestAudio", null, 2f);
        avTest.enableAccessibilityAudio = Sound("EnableAccessibilityAudio", null, 3f);
        avTest.enableiPhoneAccessibilityAudio = Sound("EnableiPhoneAccessibilityAudio", null, 3f);
        avTest.lexResponseAudioSource = lexResponseAudio;

        avTest.canvas = Make("Canvas");
        // Only Page1 starts shown; every other page is built hidden.
        avTest.page1Portrait = Page("Page1", avTest.canvas, true);
        Label("Page1Text", avTest.page1Portrait, "Sound check: play the test sound. Did you hear it?");
        avTest.playSoundButtonPortrait = Make<Button>("PlaySoundButton", avTest.page1Portrait);
        avTest.playSoundHelpButtonPortrait = Make<Button>("PlaySoundHelpButton", avTest.page1Portrait);
        avTest.heardButtonPortrait = Make<Button>("HeardButton", avTest.page1Portrait);
        avTest.page1TextOnlyPortrait = Make<Button>("Page1TextOnly", avTest.page1Portrait);
        avTest.page1iOSHelpPortrait = Page("Page1iOSHelp", avTest.canvas, false);
        avTest.playSoundHelpCloseButtonPortrait = Make<Button>("PlaySoundHelpCloseButton", avTest.page1iOSHelpPortrait);
        avTest.page1GeneralHelpPortrait = Page("Page1GeneralHelp", avTest.canvas, false);
        Label("Page1GeneralHelpText", avTest.page1GeneralHelpPortrait, "Turn your volume up, then play the sound again.");
        avTest.playSoundGeneralHelpCloseButtonPortrait = Make<Button>("PlaySoundGeneralHelpCloseButton", avTest.page1GeneralHelpPortrait);

        avTest.page2Portrait = Page("Page2", avTest.canvas, false);
        Label("Page2Text", avTest.page2Portrait, "Microphone check: enable the microphone.");
        avTest.enableMicrophonePortrait = Make<Button>("EnableMicrophoneButton", avTest.page2Portrait);
        avTest.page2TextOnlyPortrait = Make<Button>("Page2TextOnly", avTest.page2Portrait);

        avTest.page3Portrait = Page("Page3", avTest.canvas, false);
        Label("Page3Text", avTest.page3Portrait, "Echo test: hold the button, speak, release. Did you hear yourself?");
        avTest.echoPlayButtonPortrait = RecordButtonOn("EchoPlayButton", avTest.page3Portrait, cameraObject);
        avTest.heardRepeatButtonPortrait = Make<Button>("HeardRepeatButton", avTest.page3Portrait);
        avTest.page3TextOnlyPortrait = Make<Button>("Page3TextOnly", avTest.page3Portrait);
        avTest.page3VolumeImage = Make<Image>("Page3VolumeImage", avTest.page3Portrait);
        // Volume images start empty; Show prints their fill as a percentage.
        avTest.page3VolumeImage.fillAmount = 0f;
        avTest.page3VolumeImageText = Make<Text>("Page3VolumeImageText", avTest.page3Portrait);
        avTest.page3Message = Make<Text>("Page3Message", avTest.page3Portrait);

        GameObject gameplayCanvas = Make("GameplayCanvas");
        avTest.gameplayScreenCanvas = gameplayCanvas;
        ChatUI chatUI = gameplayCanvas.AddComponent<ChatUI>();
        // The assignment chain stores the same new page in avTest and in a local used by the
        // controls below.
        GameObject gameplayScreen = avTest.gameplayScreenPortrait = Page("GameplayScreen", gameplayCanvas, false);
        avTest.gamePlayButtonPortrait = RecordButtonOn("GamePlayButton", gameplayScreen, cameraObject);

        chatUI.GameplayCanvas = gameplayCanvas;
        chatUI.cameraObject = cameraObject;
        chatUI.recordButton = avTest.gamePlayButtonPortrait.gameObject;
        // These sprites are named because Show prints an image's sprite by its name.
        chatUI.listeningSprite = new Sprite { name = "Listening" };
        chatUI.thinkingSprite = new Sprite { name = "Thinking" };
        chatUI.waitingSprite = new Sprite { name = "Waiting" };
        chatUI.volumeImage = Make<Image>("VolumeImage", gameplayScreen);
        chatUI.volumeImage.fillAmount = 0f;
        chatUI.volumeImageText = Make<Text>("VolumeImageText", gameplayScreen);
        chatUI.versionText = Make<Text>("VersionText", gameplayScreen);
        chatUI.requestText = Make<Text>("RequestText", gameplayScreen).gameObject;
        chatUI.chatBox = Make<InputField>("ChatBox", gameplayScreen);
        chatUI.sendTextButton = Make<Button>("SendTextButton", gameplayScreen);
        chatUI.scrollView = Make<ScrollRect>("ScrollView", gameplayScreen).gameObject;
        chatUI.chatPanel = Make("ChatPanel", chatUI.scrollView);
        chatUI.lexResponseAudioSource = lexResponseAudio;
        chatUI.userRequestAudioSource = Make<AudioSource>("UserRequestAudio");
        GameObject prefabs = Make("Prefabs");
        // The inactive Prefabs parent keeps the template TextObject out of Find, FindObjectsOfType
        // and the frame loop, so its scripts never start. Instantiate copies only the template's
        // own active flag, which stays true, so a copy placed under an active parent is shown.
        prefabs.SetActive(false);
        chatUI.textObject = Make<Text>("TextObject", prefabs).gameObject;

        chatUI.settingsScreen = Page("SettingsScreen", gameplayCanvas, false);
        Dropdown fontDropdown = Make<Dropdown>("FontDropdown", chatUI.settingsScreen);
        // Option indexes follow the fonts array: 0 Arial, 1 Verdana, 2 Courier New.
        fontDropdown.options.AddRange(new[] { "Arial", "Verdana", "Courier New" }.Select(font => new Dropdown.OptionData(font)));
        chatUI.fontDropdown = fontDropdown.gameObject;

        // The scene's own wiring of the gameplay and settings controls to ChatUI.
        chatUI.sendTextButton.onClick.AddListener(chatUI.SendMessageToBot);
        Make<Button>("PlaybackButton", gameplayScreen).onClick.AddListener(chatUI.PlaybackRecording);
        Make<Button>("SettingsButton", gameplayScreen).onClick.AddListener(chatUI.ShowSettings);
        Make<Button>("HideSettingsButton", chatUI.settingsScreen).onClick.AddListener(chatUI.HideSettings);
        Make<Button>("SmallerTextButton", chatUI.settingsScreen).onClick.AddListener(chatUI.SmallerText);
        Make<Button>("LargerTextButton", chatUI.settingsScreen).onClick.AddListener(chatUI.LargerText);
        // The dropdown raises onValueChanged only when its value changes, so choosing the index
        // already chosen does not reach FontChanged.
        fontDropdown.onValueChanged.AddListener(chatUI.FontChanged);
    }

    /// <summary>One frame, then a pause that keeps about 60 frames a second.</summary>
    public void Frame()
    {
        Engine.RunFrame();
        // The sleep adds to the frame's own running time, so slow frames give fewer than 60 a
        // second.
        Thread.Sleep(16);
    }

    public void Wait(double seconds)
    {
        // The do-while runs at least one frame, even for zero or a negative count; "wait 0.5" runs
        // about 30 frames, each 16 ms plus its work.
        Stopwatch waited = Stopwatch.StartNew();
        do
        {
            Frame();
        } while (waited.Elapsed.TotalSeconds < seconds);
    }

    static GameObject Found(string name)
    {
        // GameObject.Find skips objects whose parent chain is inactive, so buttons on a hidden
        // page are reported missing here.
        GameObject found = GameObject.Find(name);
        if (found == null)
        {
            Console.WriteLine("No active object named " + name);
        }
        return found;
    }

    /// <summary>Carries out one command, then runs a frame. False for quit.</summary>
    public bool Do(string line)
    {
        // Trim first, then split at the first space only: "type hello there" gives the command
        // "type" and the argument "hello there", and a blank line gives the empty command, which
        // only runs a frame.
        string[] words = line.Trim().Split(' ', 2);
        string argument = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "":
                break;
            case "click":
                Button button = Found(argument)?.GetComponent<Button>();
                // A missing object has already been reported by Found and leaves button null, so
                // nothing is invoked; an object without a Button is skipped silently. Only the
                // button's own interactable flag is checked, not its page's CanvasGroup.
                if (button != null && !button.interactable)
                {
                    Console.WriteLine(argument + " is not interactable");
                }
                else
                {
                    button?.onClick.Invoke();
                }
                break;
            case "down":
                // Pointer events go to the first component implementing the handler, with an empty
                // event and no interactable check.
                Found(argument)?.GetComponent<IPointerDownHandler>()?.OnPointerDown(new PointerEventData());
                break;
            case "up":
                Found(argument)?.GetComponent<IPointerUpHandler>()?.OnPointerUp(new PointerEventData());
                break;
            case "type":
                // Typing always goes to the active object named ChatBox, and the argument is the
                // whole text.
                InputField chatBox = Found("ChatBox")?.GetComponent<InputField>();
                if (chatBox != null && !chatBox.interactable)
                {
                    Console.WriteLine("ChatBox is locked");
                }
                else if (chatBox != null)
                {
                    // The text is set before onEndEdit fires, so a listener reading chatBox.text
                    // sees the typed line.
                    chatBox.text = argument;
                    chatBox.onEndEdit.Invoke(argument);
                }
                break;
            case "key":
                // Both are queued before the same frame, so in that frame Input.GetKeyDown and
                // Input.GetKeyUp are both true; keydown and keyup split them across commands for a
                // key held over several frames.
                Engine.PressKey(argument);
                Engine.ReleaseKey(argument);
                break;
            case "keydown":
                Engine.PressKey(argument);
                break;
            case "keyup":
                Engine.ReleaseKey(argument);
                break;
            case "tap2":
                UAP_AccessibilityManager.TwoFingerSingleTap();
                break;
            case "focus":
                Found(argument)?.GetComponent<UAP_BaseElement>()?.SelectItem();
                break;
            case "choose":
                Dropdown dropdown = Found("FontDropdown")?.GetComponent<Dropdown>();
                // Without an active FontDropdown this does nothing.
                if (dropdown != null) dropdown.value = int.Parse(argument);
                break;
            case "wait":
                // The invariant culture reads "0.5" the same whatever the machine's locale.
                Wait(double.Parse(argument, CultureInfo.InvariantCulture));
                break;
            case "show":
                Show();
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine("Unknown command: " + line);
                break;
        }
        // Every command, even an unknown one, ends with a frame, so its effects run before the
        // next command.
        Frame();
        return true;
    }

    static void Show()
    {
        // Pages are listed when their object is active, whatever the group's alpha.
        Console.WriteLine("Showing: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<CanvasGroup>().Select(page => page.name)));
        Console.WriteLine("Buttons: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<Button>().Select(button => button.name + (button.interactable ? "" : " (locked)"))));
        foreach (Text text in UnityEngine.Object.FindObjectsOfType<Text>())
        {
            // Font and size are printed only for Style-tagged texts, the ones StyleManager sets;
            // trailing newlines are trimmed so each text ends its own output line.
            string style = text.gameObject.tag.StartsWith("Style.") ? $" [{text.font?.name} {text.fontSize}]" : "";
            Console.WriteLine($"  {text.name}{style}: {text.text.TrimEnd('\n')}");
        }
        foreach (InputField field in UnityEngine.Object.FindObjectsOfType<InputField>())
        {
            Console.WriteLine($"  {field.name}: \"{field.text}\"" + (field.interactable ? "" : " (locked)"));
        }
        foreach (Dropdown dropdown in UnityEngine.Object.FindObjectsOfType<Dropdown>())
        {
            // value indexes options, so the chosen option's text is printed with its index, for
            // example "Verdana (1)".
            Console.WriteLine($"  {dropdown.name}: {dropdown.options[dropdown.value].text} ({dropdown.value})");
        }
        foreach (Image image in UnityEngine.Object.FindObjectsOfType<Image>())
        {
            // An image with a sprite shows the sprite's name; one without a sprite appears only if
            // its name contains "Volume", with its fill as a percentage and its colour: a fill of
            // 0.5 prints "50%".
            if (image.sprite != null)
            {
                Console.WriteLine($"  {image.name}: sprite {image.sprite.name}");
            }
            else if (image.name.Contains("Volume"))
            {
                Console.WriteLine($"  {image.name}: {image.fillAmount:0%} ({image.color.r:0.##}, {image.color.g:0.##}, {image.color.b:0.##})");
            }
        }
        // Focus is printed only while accessibility is on; it stays off until a script enables it.
        if (UAP_AccessibilityManager.IsActive())
        {
            Console.WriteLine("Focus: " + UAP_AccessibilityManager.GetCurrentFocusObject()?.name);
        }
    }
}

public static class Program
{
    public static void Main()
    {
        // The Host is made before the reader starts, so its first frame runs before any command.
        Host host = new Host();
        Console.WriteLine("Ready. Commands: click, down, up, type, key, keydown, keyup, tap2, focus, choose, wait, show, quit.");
        // Console.ReadLine blocks, so a reader thread feeds lines through this collection while
        // the main thread, the only one that touches the scene, keeps running frames.
        BlockingCollection<string> lines = new BlockingCollection<string>();
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            // End of input completes the collection; the loop finishes the lines still queued and
            // then ends.
            lines.CompleteAdding();
        });
        // A background thread does not keep the process alive, so quit returns from Main even
        // while the reader waits in ReadLine.
        reader.IsBackground = true;
        reader.Start();
        while (!lines.IsCompleted)
        {
            // TryTake with no timeout returns at once: with no line waiting a frame runs, so
            // timers, coroutines and replies go on between commands.
            if (!lines.TryTake(out string line))
            {
                host.Frame();
            }
            else if (!host.Do(line))
            {
                // quit leaves at once, with any queued lines unread.
                break;
            }
        }
    }
}
