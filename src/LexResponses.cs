/*
 * Parses Lex's message array into content and type pairs.
 */
using System;
using UnityEngine;

[Serializable]
public class LexResponses
{
        public LexResponse[] Responses;

    public static LexResponses CreateFromJSON(string jsonString)
    {
        // JsonUtility rejects a top-level array, so it is wrapped as the Responses field.
        return JsonUtility.FromJson<LexResponses>("{\"Responses\":" + jsonString + "}");
    }
}

[Serializable]
public class LexResponse
{
    public string content;
    public string contentType;
}
