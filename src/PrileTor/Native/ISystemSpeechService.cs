/*
 * Declares a disposable contract for speaking a word display and stopping speech.
 */
using WELVORO.Windows.Models;

namespace WELVORO.Windows.Native;

internal interface ISystemSpeechService : IDisposable
{
    bool Speak(WordDisplay display);
    void Stop();
}
