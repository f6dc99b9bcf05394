// Stand-ins for AWSSDK.CognitoIdentity and AWSSDK.LexRuntimeV2, which NuGet here doesn't serve, and
// for the Lex V2 bot and Cognito sign-in, which can't be reached. The real AWSSDK.Core gives the
// base types. The client is a plain echo bot that works from the request and answers in Lex's wire
// format: InputTranscript and Messages as base64 of gzip of JSON, AudioStream as 16 kHz 16-bit mono
// little-endian PCM.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Amazon.LexRuntimeV2.Model;
using Amazon.Runtime;
using Newtonsoft.Json;

namespace Amazon.CognitoIdentity
{
    /// <summary>Sign-in stand-in: it signs nobody in, so its credentials are anonymous.</summary>
    public class CognitoAWSCredentials : AnonymousAWSCredentials
    {
        public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region)
        {
        }
    }
}

namespace Amazon.LexRuntimeV2.Model
{
    public class RecognizeUtteranceRequest : AmazonWebServiceRequest
    {
        public string BotId { get; set; }
        public string BotAliasId { get; set; }
        public string LocaleId { get; set; }
        public string SessionId { get; set; }
        public string RequestAttributes { get; set; }
        public string RequestContentType { get; set; }
        public string ResponseContentType { get; set; }
        public Stream InputStream { get; set; }
    }

    public class RecognizeUtteranceResponse : AmazonWebServiceResponse
    {
        public Stream AudioStream { get; set; }
        public string InputTranscript { get; set; }
        public string Messages { get; set; }
    }
}

namespace Amazon.LexRuntimeV2
{
    /// <summary>
    /// Echo bot in place of the Lex V2 runtime. Text: the transcript is the text. Audio (audio/x-l16
    /// or audio/lpcm with a sample-rate): no speech recogniser here, so the transcript tells the
    /// seconds of sound, or is empty when every sample is 0. It answers "You said: " and the
    /// transcript, with a tone as long as reading the answer takes.
    /// </summary>
    public class AmazonLexRuntimeV2Client : IDisposable
    {
        const int ReplyRate = 16000;
        const double CharactersReadPerSecond = 15;

        public AmazonLexRuntimeV2Client(AWSCredentials credentials, RegionEndpoint region)
        {
        }

        public Task<RecognizeUtteranceResponse> RecognizeUtteranceAsync(RecognizeUtteranceRequest request, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => Recognize(request, cancellationToken), cancellationToken);
        }

        static RecognizeUtteranceResponse Recognize(RecognizeUtteranceRequest request, CancellationToken cancellationToken)
        {
            if (request.InputStream == null)
            {
                throw new AmazonServiceException("1 validation error detected: Value null at 'inputStream' failed to satisfy constraint: Member must not be null");
            }
            MemoryStream input = new MemoryStream();
            request.InputStream.CopyTo(input);
            byte[] body = input.ToArray();
            string contentType = request.RequestContentType ?? "";
            string transcript;
            if (contentType.StartsWith("text/plain"))
            {
                transcript = Encoding.UTF8.GetString(body);
            }
            else
            {
                Match rate = Regex.Match(contentType, @"^audio/(x-l16|lpcm);.*sample-rate=(\d+)");
                if (!rate.Success)
                {
                    throw new AmazonServiceException("Unsupported content type: " + contentType);
                }
                // A WAV header, when sent, is not sound.
                int start = body.Length >= 44 && Encoding.ASCII.GetString(body, 0, 4) == "RIFF" ? 44 : 0;
                int samples = (body.Length - start) / 2;
                bool silent = body.Skip(start).All(b => b == 0);
                transcript = silent ? "" : $"{samples / double.Parse(rate.Groups[2].Value):0.0} seconds of sound";
            }
            cancellationToken.ThrowIfCancellationRequested();
            string message = "You said: " + transcript;
            return new RecognizeUtteranceResponse
            {
                InputTranscript = Zip(JsonConvert.SerializeObject(transcript)),
                Messages = Zip(JsonConvert.SerializeObject(new[] { new { content = message, contentType = "PlainText" } })),
                AudioStream = new MemoryStream(Tone(message.Length / CharactersReadPerSecond))
            };
        }

        /// <summary>Disposable like the real client; this one holds no connection.</summary>
        public void Dispose()
        {
        }

        static string Zip(string json)
        {
            MemoryStream zipped = new MemoryStream();
            using (GZipStream gzip = new GZipStream(zipped, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(zipped.ToArray());
        }

        /// <summary>A 440 Hz tone, 16-bit little-endian.</summary>
        static byte[] Tone(double seconds)
        {
            byte[] pcm = new byte[(int)(seconds * ReplyRate) * 2];
            for (int i = 0; i < pcm.Length / 2; i++)
            {
                short sample = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / ReplyRate));
                pcm[2 * i] = (byte)sample;
                pcm[2 * i + 1] = (byte)(sample >> 8);
            }
            return pcm;
        }
    }
}
