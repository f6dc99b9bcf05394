/*
 * Holds a chat message's string, its UI Text component, and its message type.
 */
using UnityEngine;
using UnityEngine.UI;

public class Message
{
    public string Text;
    public Text TextObject;
    public ChatMessageType ChatMessageType;
}
