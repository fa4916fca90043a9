namespace WELVORO.Windows.Updater;

using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Security;
using WELVORO.Windows.Updates;

sealed record ProgramFile(string Path, long Bytes, string Sha256);
/// <summary>
/// Layout defaults to 0 when a manifest leaves it out.
/// </summary>
sealed record ProgramManifest(string Version, ProgramFile[] Files, int Layout = 0);
