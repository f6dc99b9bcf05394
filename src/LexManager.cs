/*
 * Sends one user turn, audio or typed text, to an Amazon Lex V2 bot through RecognizeUtterance.
 * The reply becomes a LexInteraction holding the transcript, the first reply message and a
 * playable AudioClip. The request attributes, transcript and messages travel gzip-compressed and
 * base64-encoded, handled by the two conversion helpers. interactionInProgress is raised for the
 * whole call and cleared on each exit path shown. Failures and a 25-second timeout return an
 * apology in response with no clip. The file also defines the event argument types for a finished
 * recording and a record button state change.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

using Amazon;
using Amazon.LexRuntimeV2;
using Amazon.LexRuntimeV2.Model;
using Amazon.Runtime;
using Amazon.CognitoIdentity;

using System;
using System.Text;
using System.IO.Compression;
using System.Collections.Generic;

/// <summary>
/// Result of one SendToLex call: request holds what the user said or typed, and response holds the
/// bot text.
/// </summary>
public class LexInteraction
{
    public string request;
    public string response;
    public AudioClip responseAudioClip;
}

public class LexManager : MonoBehaviour
{
    /// <summary>
    /// True while SendToLex awaits Lex; ChatUI reads it every frame to lock input.
    /// </summary>
    public bool interactionInProgress = false;
    public string sessionID;

    public event EventHandler stopAudio;

    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    string Base64ToUTF8(string value) {
        byte[] data = System.Convert.FromBase64String(value);
        return Encoding.UTF8.GetString(data);
    }

    


    /// <summary>
    /// Reverses ConvertStringToAWSZip: base64-decode, gunzip, then read as UTF-8.
    /// </summary>
    static string ConvertAWSZipToString (string data) {
        using (MemoryStream compressedFileStream = new MemoryStream(System.Convert.FromBase64String(data)))
        {
            using (GZipStream decompressionStream = new GZipStream(compressedFileStream, CompressionMode.Decompress))
            {
                using (MemoryStream resultStream = new MemoryStream()) {
                    decompressionStream.CopyTo(resultStream);
                    return System.Text.Encoding.UTF8.GetString(resultStream.ToArray());
                }
            }
        }
    }

    static string ConvertStringToAWSZip (string json) {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);

        using (var resultStream = new MemoryStream()) {
            using (var originalFileStream = new MemoryStream(bytes)) {
                using (var compressionStream = new GZipStream(resultStream, CompressionMode.Compress)) {
                    originalFileStream.CopyTo(compressionStream);
                }
                // Read after the GZipStream block has closed, so the gzip output is complete;
                // MemoryStream.ToArray still works on a closed stream.
                return System.Convert.ToBase64String(resultStream.ToArray());
            }
        }

    }

    

    public async Task<LexInteraction> SendToLex(string mimeType, Stream inputStream, string inputText) {
        try {
            interactionInProgress = true;
            // Lets subscribers stop any reply still playing before the new turn starts.
            stopAudio?.Invoke(this, new EventArgs());
            RegionEndpoint regionEndpoint = RegionEndpoint.GetBySystemName("us-east-1");

            // A new client using Cognito identity credentials is created for each call and
            // disposed when the method exits.
            using var client = new AmazonLexRuntimeV2Client(new CognitoAWSCredentials("YOUR_COGNITO_IDENTITY_POOL_ID", regionEndpoint), regionEndpoint);
            string platform = Enum.GetName(typeof(RuntimePlatform), Application.platform);
            // Typed input is tagged in the Platform attribute, for example "Android-TEXT" instead
            // of "Android".
            if (inputText != "") {
                platform += "-TEXT";
            }

            // Asks for raw PCM reply audio; the attributes are a small JSON object, gzipped and
            // base64-encoded.
            var request = new RecognizeUtteranceRequest
            {
                BotId = "YOUR_BOT_ID",
                BotAliasId = "YOUR_BOT_ALIAS_ID",
                LocaleId = "en_US",
                ResponseContentType = "audio/pcm",
                SessionId = sessionID,
                RequestAttributes = ConvertStringToAWSZip(@"{""Platform"":""" + platform + @""", ""Game"":""baby"", ""Service"":""aws"", ""StripImages"":""True""}")
            };

            // Typed text is sent as UTF-8 plain text; otherwise the caller's stream and mime type
            // are passed through unchanged.
            if (inputText  != "") {
                request.InputStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputText));
                request.RequestContentType = "text/plain; charset=utf-8";
            } else {
                request.InputStream = inputStream;
                request.RequestContentType = mimeType;
            }

            // wait only so many seconds for response
            var cancelSource = new CancellationTokenSource();
            // 25000 ms; when this expires the call ends in the TaskCanceledException branch below.
            cancelSource.CancelAfter(25000);
            var response = await client.RecognizeUtteranceAsync(request, cancelSource.Token);
            using var responseStream = response.AudioStream;
            
            MemoryStream memStream = new MemoryStream();
            responseStream.CopyTo(memStream);
            float[] floatFromPCM = SavWav.ByteArrayToFloatArray(memStream.ToArray(), 0);

            // One channel at 16000 Hz with one sample per float, so 32000 floats make a 2-second
            // clip.
            AudioClip newClip = AudioClip.Create("testSound", floatFromPCM.Length, 1, 16000, false);
            newClip.SetData(floatFromPCM, 0);

            LexInteraction interaction = new LexInteraction();
            interaction.responseAudioClip = newClip;

            if (inputText != "") {
                interaction.request = inputText;
            } else {
                // InputTranscript decodes to a quoted JSON string, so its surrounding quotes are
                // trimmed.
                interaction.request = ConvertAWSZipToString(response.InputTranscript).Trim('"');
            }

            LexResponses responses = LexResponses.CreateFromJSON(ConvertAWSZipToString(response.Messages));
            // Only the first message is used; an empty list throws and is handled by the general
            // catch.
            interaction.response = responses.Responses[0].content;

            interactionInProgress = false;
            return interaction;
        } catch (TaskCanceledException) {
            interactionInProgress = false;
            return new LexInteraction() {request  = "", response = "Sorry, the server is not responding. Please try again."};
        } catch (Exception ex) {
            interactionInProgress = false;
            Debug.Log("SendToLex error: " + ex.StackTrace);
            LexInteraction interactionException = new LexInteraction();
            interactionException.request = "";
            interactionException.response = "Sorry, an error occurred (" + ex.GetType().ToString() + ":" + ex.Source + "): " + ex.Message;
            return interactionException;
        }
    }

}


/// <summary>
/// Holds either an error (exception set) or a recording with its mime type and peak level;
/// hasException tells which.
/// </summary>
public class RecordingInfo : System.EventArgs
{
    public string mimeType;
    public Stream stream;
    public string exception;
    public float maxAbsFloatValue;

    public RecordingInfo(string exception)
    {
        this.exception = exception;
    }

    public RecordingInfo(string mimeType, Stream stream, float maxAbsFloatValue)
    {
        this.mimeType = mimeType;
        this.stream = stream;
        this.maxAbsFloatValue = maxAbsFloatValue;
    }

    public bool hasException 
    {
        get { return exception != null;}    
    }
}

public class ButtonStateChange : System.EventArgs
{
    ButtonState state;

    public ButtonStateChange(ButtonState newState)
    {
        state = newState;
    }

    public ButtonState newState
    {   
        get { return state; }
    }
}
