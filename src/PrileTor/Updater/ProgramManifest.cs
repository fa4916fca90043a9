/*
 * Records for a release: version, layout, and file sizes with SHA-256 hashes.
 */
namespace WELVORO.Windows.Updater;

sealed record ProgramFile(string Path, long Bytes, string Sha256);
sealed record ProgramManifest(string Version, ProgramFile[] Files, int Layout = 0);
