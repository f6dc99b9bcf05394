/// <summary>
/// Who a chat line is from.
/// </summary>
public enum ChatMessageType
{
    User,
    Bot
}
