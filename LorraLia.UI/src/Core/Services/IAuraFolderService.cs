/*
 * Looks up and manages folders. It offers caches keyed by id and by path; lookups by id, name or
 * path; search by FolderImportOptions; and create, delete, get-or-create and restore operations.
 * CreateFolder takes properties, while GetOrCreateFolder and RestoreFolder take a path.
 */
using DynamicData;
using LorraLia.Shared;

namespace LorraLia.UI.Core.Services
{
    internal interface IAuraFolderService
    {
        IObservableCache<IAuraFolderModel, string> FoldersById { get; }

        IObservableCache<IAuraFolderModel, string> FoldersByPath { get; }

        IAuraFolderModel[] FindFolders(FolderImportOptions options);

        IAuraFolderModel CreateFolder(AuraFolderProperties properties);

        IAuraFolderModel GetFolderById(string folderId);

        void DeleteFolder(string folderId);

        IAuraFolderModel GetFolderByName(string name);

        IAuraFolderModel GetOrCreateFolder(string path);

        IAuraFolderModel GetFolderByPath(string path);

        IAuraFolderModel RestoreFolder(string path);
    }
}
