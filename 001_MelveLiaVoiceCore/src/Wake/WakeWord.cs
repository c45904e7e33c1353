namespace MelveLia.Voice.Core.Wake;

// Which wake word was heard.
public enum WakeWord { None, Tower, Voice, Journal }
