/*
 * Runs an onboarding sequence ahead of the chat screen. Page 1 plays a test sound and offers iOS
 * or general help overlays, page 2 asks for the microphone, and page 3 records speech. That
 * recording goes to Lex under the fixed session "youSaid", is echoed back, and is followed by the
 * bot's reply. Any text-only button or the repeat button opens the gameplay screen and swaps in a
 * session ID stored in PlayerPrefs. Start binds the working page and button fields to the portrait
 * controls and wires every handler. Update adds a Tab-key shortcut that turns on the screen
 * reader.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Audio;

using System.IO;
using System.Net.NetworkInformation;
using System.Linq;

using Amazon;
using Amazon.Runtime;
using Amazon.CognitoIdentity;
using Amazon.LexRuntimeV2;
using Amazon.LexRuntimeV2.Model;



public class AVTest : MonoBehaviour
{
    public GameObject canvas;
    public GameObject gameplayScreenCanvas;
    public Button playSoundButtonPortrait;
    public Button playSoundHelpButtonPortrait;
    public Button heardButtonPortrait;
    public Button page1TextOnlyPortrait;
    public Button playSoundHelpCloseButtonPortrait;
    public Button playSoundGeneralHelpCloseButtonPortrait;

    public Button enableMicrophonePortrait;
    public Button page2TextOnlyPortrait;

    public Button echoPlayButtonPortrait;
    public Button heardRepeatButtonPortrait;
    public Button page3TextOnlyPortrait;
    public Image page3VolumeImage;
    public Text page3VolumeImageText;
    public Text page3Message;
    public Button gamePlayButtonPortrait;

    public GameObject page1Portrait;
    public GameObject page1iOSHelpPortrait;
    public GameObject page1GeneralHelpPortrait;
    public GameObject page2Portrait;
    public GameObject page3Portrait;
    public GameObject gameplayScreenPortrait;

    public Button playSoundButtonLandscape;
    public Button enableMicrophoneLandscape;
    public Button heardButtonLandscape;
    public Button heardRepeatButtonLandscape;


    public GameObject page1Landscape;
    public GameObject page2Landscape;
    public GameObject page3Landscape;
    public GameObject gameplayScreenLandscape;

    /// <summary>
    /// Working references used by all handlers; Start points each one at its portrait counterpart.
    /// </summary>
    Button playSoundButton;
    Button playSoundHelpButton;
    Button heardButton;
    Button page1TextOnly;
    Button playSoundHelpCloseButton;
    Button playSoundGeneralHelpCloseButton;
    Button enableMicrophone;
    Button page2TextOnly;
    Button echoPlayButton;
    Button heardRepeatButton;
    Button page3TextOnly;
    Button gamePlayButton;

    GameObject page1;
    GameObject page1iOSHelp;
    GameObject page1GeneralHelp;
    GameObject page2;
    GameObject page3;
    GameObject gameplayScreen;

    /// <summary>
    /// Replaced with a new instance in Start, so anything assigned in the Inspector is not kept.
    /// </summary>
    public SingleMicrophoneCapture capture;

    public AudioSource talkingTestAudio;
    public AudioSource lexResponseAudioSource;
    public AudioSource enableAccessibilityAudio;
    public AudioSource enableiPhoneAccessibilityAudio;

    public LexManager lexManager;
    
    /// <summary>
    /// Time of the first Tab in the current window. It starts at DateTime.MinValue, so the first
    /// press after launch always lands in the reset branch.
    /// </summary>
    DateTime lastTab;
    int tabCount;


    // This will run any time the application is launched
    void Start() 
    {
        // Keeps the app updating while it is not in focus.
        Application.runInBackground = true;

        page1 = page1Portrait;

        playSoundButton = playSoundButtonPortrait;
        playSoundHelpButton = playSoundHelpButtonPortrait;
        page1TextOnly = page1TextOnlyPortrait;
        page1iOSHelp = page1iOSHelpPortrait;
        page1GeneralHelp = page1GeneralHelpPortrait;
        playSoundHelpCloseButton = playSoundHelpCloseButtonPortrait;
        playSoundGeneralHelpCloseButton = playSoundGeneralHelpCloseButtonPortrait;

        page2 = page2Portrait;
        enableMicrophone = enableMicrophonePortrait;
        page2TextOnly = page2TextOnlyPortrait;

        page3 = page3Portrait;
        echoPlayButton = echoPlayButtonPortrait;
        heardButton = heardButtonPortrait;
        heardRepeatButton = heardRepeatButtonPortrait;
        page3TextOnly = page3TextOnlyPortrait;

        gameplayScreen = gameplayScreenPortrait;
        gamePlayButton = gamePlayButtonPortrait;

        capture = new SingleMicrophoneCapture();

        // Found by name at startup. The page 3 echo test and the gameplay screen share this one
        // LexManager and differ only in sessionID.
        lexManager = GameObject.Find("LexManager").GetComponent<LexManager>();
        lexManager.sessionID = "youSaid";   // don't set here as it might change if maintaning persistent conversation session

        CanvasGroupVisible(page1, true);

        playSoundButton.onClick.AddListener(PlaySoundClick);
        heardButton.onClick.AddListener(HeardClick);
        playSoundHelpButton.onClick.AddListener(PlaySoundHelpClick);
        page1TextOnly.onClick.AddListener(TextOnlyClick);
        playSoundHelpCloseButton.onClick.AddListener(PlaySoundHelpCloseClick);
        playSoundGeneralHelpCloseButton.onClick.AddListener(PlaySoundGeneralHelpCloseClick);
        
        enableMicrophone.onClick.AddListener(EnableMicrophoneClick);
        page2TextOnly.onClick.AddListener(TextOnlyClick);

        // The record button reports through events rather than onClick: stopAudio to halt
        // playback, and recordingCaptured with either the recorded stream or an error.
        echoPlayButton.GetComponent<RecordButton>().stopAudio += RecordButtonStopAudio; 
        echoPlayButton.GetComponent<RecordButton>().recordingCaptured += RecordButtonCapturedStream; 
        heardRepeatButton.onClick.AddListener(HeardRepeatClick);
        page3TextOnly.onClick.AddListener(TextOnlyClick);
        
        GameObject.Find("StyleManager").GetComponent<StyleManager>().UpdateStyles();

        // When the screen reader plugin is off, a spoken prompt explains how to turn it on, with a
        // separate recording for iPhone.
        if (UAP_AccessibilityManager.IsEnabled() == false)
        {   
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                enableiPhoneAccessibilityAudio.GetComponent<AudioSource>().Play();

            }
            else
            {
                enableAccessibilityAudio.GetComponent<AudioSource>().Play();
            }
        }
    }

    private void ThreeFingerSingleTap()
    {
    }
 
    private void Update()
    {
        // Listen for keyboard events
        if (Input.GetKeyDown("tab")) 
        {
            // Three Tab presses within one 6-second window, counted from the first, turn on
            // accessibility. The whole gap counts, so presses a minute apart start a new window.
            if ((DateTime.UtcNow - lastTab).TotalSeconds < 6 ) 
            {
                tabCount ++;
                // Only the third press in a window enables accessibility; a fourth or later press
                // in the same window does nothing more.
                if (tabCount == 3)
                {
                    Debug.Log("enabling accessibility");
                    UAP_AccessibilityManager.EnableAccessibility(true, true);
                }
            }
            else
            {
                Debug.Log("Resetting tab count");
                // A press outside the window is the first of a new one, which is why the count
                // restarts at 1 and not 0.
                tabCount = 1;
                lastTab = DateTime.UtcNow;
            }
        }
    }
    /// <summary>
    /// Page 3 echo test: shows the recording's volume, sends it to Lex, plays the user's own
    /// recording back, and then plays the bot's reply.
    /// </summary>
    private async void RecordButtonCapturedStream(System.Object sender, RecordingInfo recordingInfo)
    {   
        if (recordingInfo.hasException)
        {
            page3Message.text = recordingInfo.exception;
            Debug.Log("Exception recording: " + recordingInfo.exception);
        }
        else
        {
            RecordButton.SetVolume(page3VolumeImage, page3VolumeImageText, recordingInfo.maxAbsFloatValue);
            // SendToLex has already used the stream, so it is rewound before the copy; without the
            // Seek the copy would start at the current position rather than at the start.
            LexInteraction interaction = await lexManager.SendToLex(recordingInfo.mimeType, recordingInfo.stream,  "");
            MemoryStream recordingInfoStream = new MemoryStream();
            recordingInfo.stream.Seek (0, SeekOrigin.Begin);
            recordingInfo.stream.CopyTo(recordingInfoStream);
            SavWav.PlayWavAudio(lexResponseAudioSource, recordingInfoStream.ToArray());
            // The reply waits for the echo to finish. If Lex returned a clip it is played;
            // otherwise the response text is shown, which on SendToLex's failure paths is the
            // error message.
            StartCoroutine(AfterPlayed(lexResponseAudioSource, () =>
            {
                if (interaction.responseAudioClip != null)
                {
                    lexResponseAudioSource.clip = interaction.responseAudioClip;
                    lexResponseAudioSource.Play();
                }
                else {
                    page3Message.text = interaction.response;
                    Debug.Log("Exception from Lex: " + interaction.response);
                }
            }));
            
        }
        // Runs in both branches once SendToLex has returned and playback is queued, not after
        // playback ends.
        echoPlayButton.GetComponent<RecordButton>().InteractionFinished();
    }

    IEnumerator AfterPlayed(AudioSource audioSource, Action action)
    {
        // WaitWhile checks isPlaying every frame and resumes once it is false.
        yield return new WaitWhile(() => audioSource.isPlaying);
        action();              
    }

    private void RecordButtonStopAudio (System.Object sender, System.EventArgs e)
    {
        StopAllAudio();

    }

    private void StopAllAudio()
    {
        talkingTestAudio.Stop();
        lexResponseAudioSource.Stop();
    }

    private void TextOnlyClick()
    { 
        HeardRepeatClick();
    }

    private void PlaySoundClick()
    {   
        Debug.Log("Play click");
        talkingTestAudio.Play();               
    }


    /// <summary>
    /// Shows or hides a page by toggling both SetActive and its CanvasGroup, so a hidden page is
    /// neither drawn nor clickable nor hit by raycasts. The page must carry a CanvasGroup.
    /// </summary>
    public void CanvasGroupVisible(GameObject page, bool visible)
    {
        CanvasGroup thisPage = page.GetComponent<CanvasGroup>();
        if (visible == true)
        {
            page.SetActive(true);
            thisPage.alpha = 1.0f;
            thisPage.interactable = true;
            thisPage.blocksRaycasts = true;
            // StyleManager is looked up by name and reapplies styles each time a page is shown.
            GameObject.Find("StyleManager").GetComponent<StyleManager>().UpdateStyles();
        }
        else
        {
            page.SetActive(false);
            thisPage.alpha = 0.0f;
            thisPage.interactable = false;
            thisPage.blocksRaycasts = false;
        }
    }

    IEnumerator<WaitForEndOfFrame> ReadTop()
    {
        // Coroutine needed to ensure read top gets the focus after screen transition
        yield return new WaitForEndOfFrame();
        UAP_AccessibilityManager.GetCurrentFocusObject().GetComponent<UAP_BaseElement>().SelectItem(true);
    }
    /// <summary>
    /// Swaps page 1 for the iOS or the general help overlay; each overlay has its own close handler
    /// that reverses the swap.
    /// </summary>
    private void PlaySoundHelpClick()
    {
        CanvasGroupVisible(page1, false);
        if (Application.platform == RuntimePlatform.IPhonePlayer)   
        {
            CanvasGroupVisible(page1iOSHelp, true);
        }
        else
        {
            CanvasGroupVisible(page1GeneralHelp, true);
        }
    }

    private void PlaySoundHelpCloseClick()
    {
        CanvasGroupVisible(page1, true);
        CanvasGroupVisible(page1iOSHelp, false);
    }

    private void PlaySoundGeneralHelpCloseClick()
    {
        CanvasGroupVisible(page1, true);
        CanvasGroupVisible(page1GeneralHelp, false);
    }

    private void HeardClick()
    {   
        StopAllAudio();
        CanvasGroupVisible(page1, false);
        CanvasGroupVisible(page2, true);
    }

    private void EnableMicrophoneClick()
    {   

        // The button is found by name and disabled while the request is pending; nothing here
        // turns it back on.
        GameObject.Find("EnableMicrophoneButton").GetComponent<Button>().interactable = false;
        StopAllAudio();
        capture.microphoneEnabled += MicrophoneEnabled; // setup and event for when microphone is confirmed enabled
        // Moving to page 3 depends only on the microphoneEnabled event raised by the capture.
        capture.EnableMicrophone(GameObject.Find("MicrophoneSource").GetComponent<AudioSource>());
    }

    IEnumerator WaitABit() // done this way to fix a focus issue after finishing the "say" interaction
    {
        yield return new WaitForSeconds(2.0f); // just in case it wasn't finished saying it
        Debug.Log("Changing Screens");
        CanvasGroupVisible(page2, false);
        CanvasGroupVisible(page3, true);
    }

    private void MicrophoneEnabled(System.Object sender, System.EventArgs args)
    {
        StartCoroutine(WaitABit());
    }

    /// <summary>
    /// Reached from the repeat button and every text-only button. It hides all three pages, shows
    /// gameplay, and moves Lex from the fixed test session to a persistent one.
    /// </summary>
    private void HeardRepeatClick()
    {   
        StopAllAudio();
        CanvasGroupVisible(page1, false);
        CanvasGroupVisible(page2, false);
        CanvasGroupVisible(page3, false);
        CanvasGroupVisible(gameplayScreen, true);
        StartCoroutine(SetFocusToHoldToTalkButton());

        // The ID lives in PlayerPrefs, so later launches resume the same Lex session. The empty
        // default means none was saved yet, and a new GUID is then created and saved.
        lexManager.sessionID = PlayerPrefs.GetString("SessionID", "");
        if (lexManager.sessionID == "")
        {
            lexManager.sessionID = Guid.NewGuid().ToString();
            PlayerPrefs.SetString("SessionID", lexManager.sessionID);
            PlayerPrefs.Save();
        }
        Debug.Log("SessionID: " + lexManager.sessionID);
    }

    public IEnumerator SetFocusToHoldToTalkButton()
    {
        // Coroutine needed to ensure focus is set properly after screen transition
        // Waits one frame so the gameplay screen is active before the screen reader selects the
        // button.
        yield return WaitFor.Frames(1);
        gamePlayButton.GetComponent<UAP_BaseElement>().SelectItem(false);
    }

    public static class WaitFor
    {
        /// <summary>
        /// Yields null once per frame. A frameCount of 0 or less ends at once, and Frames(1)
        /// resumes on the next frame.
        /// </summary>
        public static IEnumerator Frames(int frameCount)
        {
            while (frameCount > 0)
            {
                frameCount --;
                yield return null;
            }
        }
    }
}
