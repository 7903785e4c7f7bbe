using System;

namespace Sylevik.Core
{
    /// <summary>One button of a proactive card — the service's wire row
    /// {id, kind, label, done}.</summary>
    public sealed class ChatAction
    {
        /// <summary>The action's id.</summary>
        public string Id;

        /// <summary>The kind the card offers.</summary>
        public ChatActionKind Kind;

        /// <summary>The button's display text.</summary>
        public string Label;

        /// <summary>The action's recorded result.</summary>
        public ChatActionResult Done;
    }

    /// <summary>The payload a client sends back with a proactive message's button result:
    /// id, kind, result and a detail.</summary>
    public sealed class ChatActionReport
    {
        /// <summary>
        /// BuildSendBody rejects the report unless this passes ChatActions.IsValidId.
        /// </summary>
        public string Id;
        public ChatActionKind Kind;
        /// <summary>
        /// Must not be Unknown when sent; BuildSendBody throws otherwise.
        /// </summary>
        public ChatActionResult Result;
        /// <summary>
        /// Null is sent as an empty string; a value failing IsValidDetail throws.
        /// </summary>
        public string Detail;
    }

    /// <summary>A button-press request with its completion callback.</summary>
    public sealed class ChatActionRequest
    {
        /// <summary>
        /// The id and kind identify which button was pressed.
        /// </summary>
        public string Id;
        public ChatActionKind Kind;
        /// <summary>Receives what the button press came to.</summary>
        public Action<ChatActionOutcome> Complete;
    }

    /// <summary>What one button press came to: the result, its detail, the text that
    /// accompanies it, and an operator note. The factories pair a result with the
    /// shared <see cref="ChatActions"/> texts.</summary>
    public sealed class ChatActionOutcome
    {
        public ChatActionResult Result;
        /// <summary>
        /// The factories store null as an empty string.
        /// </summary>
        public string Detail;
        public string Text;
        /// <summary>Operator-log note.</summary>
        public string Note;

        /// <summary>A successful run with the kind's done text.</summary>
        public static ChatActionOutcome Done(ChatActionKind kind, string detail)
        {
            // A done outcome carries no operator note.
            return new ChatActionOutcome
            {
                Result = ChatActionResult.Done,
                Detail = detail ?? string.Empty,
                Text = ChatActions.DoneText(kind)
            };
        }

        /// <summary>The action could not be offered here.</summary>
        public static ChatActionOutcome Unavailable(ChatActionKind kind, string detail, string reasonShort, string note)
        {
            return new ChatActionOutcome
            {
                Result = ChatActionResult.Unavailable,
                Detail = detail ?? string.Empty,
                Text = ChatActions.UnavailableText(kind, reasonShort),
                Note = note
            };
        }

        /// <summary>The action failed.</summary>
        public static ChatActionOutcome Failed(ChatActionKind kind, string detail, string note)
        {
            // The failure text is built from both the kind and the detail.
            return new ChatActionOutcome
            {
                Result = ChatActionResult.Failed,
                Detail = detail ?? string.Empty,
                Text = ChatActions.FailedText(kind, detail),
                Note = note
            };
        }
    }
}
