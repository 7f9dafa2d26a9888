// Stand-in for Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory, which Debian's Mono does not ship.
// It stands in for the Windows Recycle Bin: SendToRecycleBin moves the folder into the freedesktop trash
// (LocalApplicationData/Trash/files), DeletePermanently deletes it. Built and copied beside Tidr.exe off
// Windows only; on Windows the real assembly is used.
using System.IO;

namespace Microsoft.VisualBasic.FileIO {
  // The values are those of the reference assembly Tidr is compiled against.
  public enum UIOption { OnlyErrorDialogs = 2 }
  public enum RecycleOption { DeletePermanently = 2, SendToRecycleBin = 3 }

  public static class FileSystem {
    public static void DeleteDirectory(string directory, UIOption showUI, RecycleOption recycle) {
      if (recycle != RecycleOption.SendToRecycleBin) { Directory.Delete(directory, true); return; }
      string trash = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "Trash", "files");
      Directory.CreateDirectory(trash);
      string name = Path.GetFileName(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar));
      string dest = Path.Combine(trash, name);
      for (int i = 2; Directory.Exists(dest) || File.Exists(dest); i++) dest = Path.Combine(trash, name + "." + i);
      Directory.Move(directory, dest);
    }
  }
}
