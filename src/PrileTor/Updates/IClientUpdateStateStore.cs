/*
 * Declares loading and saving of the collection of ignored client update versions.
 */
namespace WELVORO.Windows.Updates;

internal interface IClientUpdateStateStore
{
    IReadOnlyCollection<string> LoadIgnoredVersions();
    void SaveIgnoredVersions(IReadOnlyCollection<string> versions);
}
