/*
 * One top-level entry of a folder Fenster's backing folder, as FolderMirrorService.LoadItems lists
 * it.
 */
namespace Fenster.Models;

public sealed class FensterItemModel
{
    public required string Name { get; init; }

    public required string FullPath { get; init; }

    public required FensterItemType ItemType { get; init; }

    public string ItemTypeLabel => ItemType == FensterItemType.Folder ? "Folder" : "File";
}
