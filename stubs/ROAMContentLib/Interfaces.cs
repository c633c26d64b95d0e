// Stand-in for ROAMContentLib, the COM library that reaches Outlook on a Windows PC and can't be
// had here: the interfaces, with the members that this program calls.
using System;

namespace ROAMContentLib
{
    public interface ILSContentProvider
    {
        void init(uint parentPID, ref string loggingDir, ref bool debugEnabled, ref bool logEnabled, ref string magicFilename, ref int initialScanPort, ref int minPort, ref int maxPort);
        object getItemByUrl(string url);
        ILSFileItem getFileByEntryId(string entryId);
        ILSFolderItem getFolderByEntryId(string entryId);
        string combineUrlPathSegments(string path, string name);
        void setListeningPort(int port);
    }

    public interface ILSFolderItem
    {
        string getName();
        string getPath();
        DateTime getCreated();
        DateTime getModified();
        string getEntryId();
        void setName(string name);
        void moveToFolder(ILSFolderItem folder);
        void copyTo(ILSFolderItem folder, string name);
        void deleteItem();
        void resetChildFolders();
        ILSFolderItem getNextChildFolder();
        void resetChildItems();
        ILSFileItem getNextChildItem();
        ILSFileItem createFile(string name);
        void createFolder(string name);
    }

    public interface ILSFileItem
    {
        string getName();
        string getPath();
        DateTime getCreated();
        DateTime getModified();
        void setName(string name);
        void moveToFolder(ILSFolderItem folder);
        void copyTo(ILSFolderItem folder, string name);
        void deleteItem();
        long getContentLength();
        string getEtag();
        bool isReadOnly();
        object getContent();
        void lockFile();
        string lockedFileForEditing();
        void unlockFile();
    }
}
