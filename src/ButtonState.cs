/// <summary>
/// What the hold-to-talk button shows: held (Listening), the recording being handled (Thinking), or
/// ready (Waiting).
/// </summary>
public enum ButtonState
{
    Listening,
    Thinking,
    Waiting
}
