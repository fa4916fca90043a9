/*
 * Declares storage for protocol registration: a prompted flag and its setter, reading the current
 * association, backing it up and writing a command.
 */
using WELVORO.Windows.Configuration;
using System.Security.Cryptography;
using System.Windows;

namespace WELVORO.Windows.Services;

internal interface IProtocolRegistrationStore
{
    bool WasPrompted { get; }
    void MarkPrompted();
    ProtocolAssociation Read();
    void Backup();
    void Write(string command);
}

/// <summary>
/// Possible results of a protocol registration attempt.
/// </summary>
internal enum ProtocolRegistrationResult
{
    Skipped, Declined, AlreadyEnabled, Enabled
}
