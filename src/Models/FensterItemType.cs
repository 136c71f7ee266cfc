/*
 * Tells folders from files; the rule engine checks extensions only for File.
 */
namespace Fenster.Models;

public enum FensterItemType
{
    File,
    Folder
}
