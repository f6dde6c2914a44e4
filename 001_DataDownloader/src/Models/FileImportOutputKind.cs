/*
 * Whether an import writes to a single file or a folder.
 */
namespace DataDownloader.Models;

public enum FileImportOutputKind
{
    File,
    Folder
}
