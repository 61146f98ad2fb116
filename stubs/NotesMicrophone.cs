// Stand-in for the microphone, a device this build does not drive. It hears nothing: Poll never
// reports the end of speech and Finish gives a WAV file without samples. RecordVoice does not reach
// it while NotesAccount.UsesLocalStore is true.
using System;

sealed class NotesMicrophone : IDisposable
{
    /// <summary>
    /// True once speech has been followed by silence; nothing is ever heard here.
    /// </summary>
    internal bool Poll() { return false; }

    /// <summary>
    /// A valid 16 kHz, 16-bit mono WAV file with no samples.
    /// </summary>
    internal byte[] Finish()
    {
        var wav = new byte[44];
        void text(int offset, string value) { for (var i = 0; i < 4; i++) wav[offset + i] = (byte)value[i]; }
        void number(int offset, int value, int size) { for (var i = 0; i < size; i++) wav[offset + i] = (byte)(value >> (8 * i)); }
        text(0, "RIFF"); number(4, 36, 4); text(8, "WAVE");
        text(12, "fmt "); number(16, 16, 4); number(20, 1, 2); number(22, 1, 2); number(24, 16000, 4); number(28, 32000, 4); number(32, 2, 2); number(34, 16, 2);
        text(36, "data"); number(40, 0, 4);
        return wav;
    }

    public void Dispose() { }
}
