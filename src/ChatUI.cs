/*
 * Runs the gameplay chat screen. Spoken requests from the record button and typed requests from
 * the chat box both go through LexManager.SendToLex, and each turn is added as a styled text row
 * in a scroll view with the reply clip played. Typed messages are kept in a history list that the
 * Up and Down arrow keys browse. The last voice recording is kept so it can be replayed followed
 * by the last reply. A settings screen, shown through AVTest.CanvasGroupVisible, changes font and
 * text size through StyleManager.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System;
using System.IO;

using Amazon;
using Amazon.Runtime;
using Amazon.CognitoIdentity;
using Amazon.LexRuntimeV2;
using Amazon.LexRuntimeV2.Model;

public class ChatUI : MonoBehaviour
{
    public Sprite listeningSprite;
    public Sprite thinkingSprite;
    public Sprite waitingSprite;
    public Image volumeImage;
    public Text volumeImageText;
    public Text versionText;

    public GameObject GameplayCanvas;

    public GameObject chatPanel, textObject;
    public GameObject recordButton;
    public GameObject scrollView;
    public GameObject requestText;

    public GameObject settingsScreen;
    public GameObject fontDropdown;

    public AudioSource lexResponseAudioSource;
    public AudioSource userRequestAudioSource;
    /// <summary>
    /// Copy of the last voice request, kept for PlaybackRecording; null until something has been
    /// recorded.
    /// </summary>
    MemoryStream userRecording;

    public InputField chatBox;
    public Button sendTextButton;
    public GameObject cameraObject;
    AVTest avTest;

    List<Message> Messages = new List<Message>();

    /// <summary>
    /// history[0] is the unsent draft. Sent messages are inserted at index 1, so higher indexes are
    /// older; Start adds the empty draft entry.
    /// </summary>
    List<string> history = new List<string>();
    public Color UserColor;
    public Color BotColor;

    LexManager lexManager;
    UAP_BaseElement selectedControl;
    RecordButton recordButtonObject;
    bool setFocusAfterResponse = false;
    /// <summary>
    /// Index into history currently shown in the chat box; 0 means the draft.
    /// </summary>
    int historyPosition;


    void Start()
    {   
        history.Add("");
        versionText.text = Application.version;

        avTest = cameraObject.GetComponent<AVTest>();
        lexManager = GameObject.Find("LexManager").GetComponent<LexManager>();
        // LexManager and the record button both stop the reply audio when a new interaction
        // starts.
        lexManager.stopAudio += RecordButtonStopAudio;

        recordButtonObject = recordButton.GetComponent<RecordButton>();
        recordButtonObject.stopAudio += RecordButtonStopAudio;
        recordButtonObject.recordingCaptured += RecordButtonCapturedStream;
        recordButtonObject.buttonStateChange += RecordButtonStateChange;

        chatBox.onEndEdit.AddListener(a => { DoneEditing(); });
    }
 
    void Update()
    {
        // Checked every frame. Input is locked while a Lex request is pending, and if requested,
        // focus returns to the chat box on the first frame after the request ends.
        if ( lexManager.interactionInProgress == true)
        {
            sendTextButton.interactable = false;
            chatBox.interactable = false;
        }
        else {
            sendTextButton.interactable = true;
            chatBox.interactable = true;
            if (setFocusAfterResponse == true)
            {
                Debug.Log("SetFocus");
                chatBox.ActivateInputField();
                setFocusAfterResponse = false;        
            }
        }
        // keep track of history
        if (Input.GetKeyDown(KeyCode.UpArrow) && historyPosition + 1 < history.Count)
        {
            // Leaving the draft saves what is typed, so pressing Down back to 0 restores it.
            // Example: with history ["draft","b","a"], Up from 0 shows "b", a second Up shows "a",
            // and a third is blocked because 3 < 3 fails.
            if (historyPosition == 0)
            {
                history[0] = chatBox.text;
            }
            historyPosition++;
            chatBox.text = history[historyPosition];
        }
        if (Input.GetKeyDown(KeyCode.DownArrow ) && historyPosition > 0)   
        {
            historyPosition--;
            chatBox.text = history[historyPosition];           
        }
    }

    private void DoneEditing()
    {
        // Focus is not taken back on iPhone; on other platforms Update reactivates the box after
        // the reply.
        if (Application.platform != RuntimePlatform.IPhonePlayer)   
        {
            setFocusAfterResponse = true;
        }
        
        // onEndEdit also fires when focus leaves the box; SendMessageToBot ignores an empty box.
        SendMessageToBot();
    }


    public void RecordButtonStopAudio (System.Object sender, System.EventArgs args)
    {
        if (lexResponseAudioSource != null)
        {
            lexResponseAudioSource.Stop();
        }
    }

    /// <summary>
    /// Only the three listed states change the sprite; any other value leaves the current one.
    /// </summary>
    public void RecordButtonStateChange(System.Object sender, ButtonStateChange stateChange)
    {   

        Debug.Log("Button changed: " + stateChange.newState);
        Image buttonImage = recordButtonObject.GetComponent<Image>();

        switch (stateChange.newState)
        {
            case ButtonState.Listening:
                buttonImage.sprite = listeningSprite;
                break;

            case ButtonState.Thinking:
                buttonImage.sprite = thinkingSprite;
                break;

            case ButtonState.Waiting:
                buttonImage.sprite = waitingSprite;
                break;

        }
    }

    public async void RecordButtonCapturedStream(System.Object sender, RecordingInfo recordingInfo)
    {   
        // On failure the error is shown as a user line, followed by an empty bot line.
        if (recordingInfo.hasException)
        {
            AddMessage("Sorry, an error happened: " + recordingInfo.exception, ChatMessageType.User);
            AddMessage("", ChatMessageType.Bot);
        }
        else
        {
            RecordButton.SetVolume(volumeImage, volumeImageText, recordingInfo.maxAbsFloatValue);
            // save the stream in case when we play it back we want to use it again
            userRecording = new MemoryStream();
            recordingInfo.stream.Seek(0, SeekOrigin.Begin);
            recordingInfo.stream.CopyTo(userRecording);
            // The stream is rewound twice, before the copy and again after it, because CopyTo
            // leaves the position at the end and Lex must read from the start.
            recordingInfo.stream.Seek (0, SeekOrigin.Begin);
            LexInteraction interaction = await lexManager.SendToLex(recordingInfo.mimeType, recordingInfo.stream,  "");
            AddMessage(interaction.request, ChatMessageType.User);
            AddMessage(interaction.response, ChatMessageType.Bot);
            if (interaction.responseAudioClip != null)
            {
                lexResponseAudioSource.clip = interaction.responseAudioClip;
                lexResponseAudioSource.Play();
            }
        }
        // Signals the record button in both branches once the request has completed.
        recordButton.GetComponent<RecordButton>().InteractionFinished();
    }

    public void AddMessage(string messageText, ChatMessageType messageType)
    {
        if (messageType == ChatMessageType.User)
        {
            // An empty transcript is shown as "<nothing>" and kept out of history.
            if (messageText == "")  
            {
                messageText = "<nothing>";
            }
            else
            {
                history.Insert(1, messageText);
            }
            requestText.GetComponent<Text>().text = "You said: \" " + messageText + "\"";
            messageText += "\n";
        }

        Debug.Log($"Message: {messageText}, Type:{messageType}");       
        ScrollRect messageArea = scrollView.GetComponent<ScrollRect>();
        var go = Instantiate(textObject, chatPanel.transform);
        StyleManager styleManager = GameObject.Find("StyleManager").GetComponent<StyleManager>();
        
        // The tag selects which StyleManager style the new row takes.
        go.tag = (messageType == ChatMessageType.User)? "Style.GameplayText.User" : "Style.GameplayText.Perplexity";
        
        styleManager.UpdateStylesFromGameObject(go);

        Message newMessage = new Message
        {
            Text =  messageText
        };

        newMessage.TextObject = go.GetComponent<Text>();
        newMessage.TextObject.text = messageText;

        Messages.Add(newMessage);
        // Layout is forced first so the content size includes the new row; position 0 then scrolls
        // to the bottom.
        Canvas.ForceUpdateCanvases();
        messageArea.verticalNormalizedPosition = 0;
    }

    public async void SendMessageToBot() {
        string message = chatBox.text;
        if (!string.IsNullOrEmpty(message))
        {
            Debug.Log ("[USER] " + message);
            AddMessage(message, ChatMessageType.User);
            // Sending clears the draft slot and returns browsing to it.
            history[0] = "";
            chatBox.text = "";
            historyPosition = 0;
            // An empty mime type plus a null stream selects the text path in SendToLex.
            LexInteraction interaction = await lexManager.SendToLex("", null,  message);
            AddMessage(interaction.response ?? "", ChatMessageType.Bot);
            if (interaction.responseAudioClip != null)
            {
                lexResponseAudioSource.clip = interaction.responseAudioClip;
                lexResponseAudioSource.Play();
            }
        }
    }

    public void PlaybackRecording()    
    {
        RecordButtonStopAudio(this, new EventArgs());
        if (userRecording != null)
        {
            SavWav.PlayWavAudio(userRequestAudioSource, userRecording.ToArray());
        }

        // After the user's recording ends, the last reply clip still on lexResponseAudioSource
        // plays again. With no recording there is nothing to wait for.
        StartCoroutine(AfterPlayed(userRequestAudioSource, () =>
            {
                lexResponseAudioSource.Play();
            }));
    }


    IEnumerator AfterPlayed(AudioSource audioSource, Action action)
    {
        yield return new WaitWhile(() => audioSource.isPlaying);
        action();              
    }

    public void ShowSettings()
    {
        Dropdown dropdown = fontDropdown.GetComponent<Dropdown>();
        List<Dropdown.OptionData> dropdownOptions = dropdown.options;
        string fontName = GameObject.Find("StyleManager").GetComponent<StyleManager>().GetGameFont();
        // Selects the option whose text matches the current font. With no match the dropdown keeps
        // its value; with repeated names the last match wins.
        for (int i = 0; i < dropdownOptions.Count; i++)
        {
            if (dropdownOptions[i].text == fontName)
            {
                dropdown.value = i;
            }
        }
        avTest.CanvasGroupVisible(settingsScreen, true);        
    }

    public void HideSettings()
    {
        avTest.CanvasGroupVisible(settingsScreen, false);        
    }

    public void SmallerText()
    {
        GameObject.Find("StyleManager").GetComponent<StyleManager>().SmallerText();            
    }

    public void LargerText()
    {
        GameObject.Find("StyleManager").GetComponent<StyleManager>().LargerText();            
    }
    public void FontChanged(int index)
    {
        Dropdown dropdown = fontDropdown.GetComponent<Dropdown>();
        // Reads the choice from dropdown.value; the index argument is not used.
        string selected = dropdown.options[dropdown.value].text;

        GameObject.Find("StyleManager").GetComponent<StyleManager>().SetGameFont(selected);
    }
}
