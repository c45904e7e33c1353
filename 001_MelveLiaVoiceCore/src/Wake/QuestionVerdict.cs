namespace MelveLia.Voice.Core.Wake;

// What to make of the words so far.
// Listening lives here rather than in a separate in-progress field, so asking is one call
// and the cap is input to the same decision as the question itself.
public enum QuestionVerdict { Listening, Done, NoQuestion }
