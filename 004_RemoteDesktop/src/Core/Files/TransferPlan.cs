/*
 * Turns the local paths picked for upload into a flat list of file-to-remote-path pairs and totals
 * their size. ForUpload names each top-level item by its last path segment. It then either adds
 * the file or walks the folder through AddFolder, which appends into the same list. Sizes are read
 * once, while the plan is built.
 */
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.Core.Files;

public static class TransferPlan
{
    // The list a put starts from.
    // A folder is here reduced to its files with one remote path per file, kept under a folder of
    // the same name in the remote directory. A path that cannot be read is handed to onError named,
    // instead of vanishing from the list.
    public static List<TransferItem> ForUpload(IEnumerable<string> localPaths, string remoteDirectory, Action<string>? onError = null)
    {
        var list = new List<TransferItem>();
        foreach (var source in localPaths)
        {
            try
            {
                // Trailing separators are trimmed first, so C:\Photos\ still yields Photos.
                var name = Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (name.Length == 0)
                {
                    continue; // a drive root, nothing to name at the far end
                }

                // A path that no longer exists matches neither test and is skipped without calling
                // onError.
                if (Directory.Exists(source))
                {
                    // Example: D:\Photos holding a.jpg and trip\b.jpg, sent to E:\Inbox, gives
                    // E:\Inbox\Photos\a.jpg and then E:\Inbox\Photos\trip\b.jpg.
                    AddFolder(source, Path.Combine(remoteDirectory, name), list);
                }
                else if (File.Exists(source))
                {
                    list.Add(new TransferItem(source, Path.Combine(remoteDirectory, name), new FileInfo(source).Length));
                }
            }
            catch (Exception ex)
            {
                // If a subfolder fails partway, the files already queued from this folder stay in
                // the list. The rest of the folder is skipped and reported once under the
                // top-level path.
                onError?.Invoke(Texts.CouldNotRead(source, ex.Message));
            }
        }
        return list;
    }

    // A folder arrives as the folder: its name, its subfolders, what is in them. Each file keeps its
    // place under the destination; a file whose size cannot be read is left out.
    static void AddFolder(string sourceDirectory, string destinationDirectory, List<TransferItem> queue)
    {
        // Files are added before subfolders, going depth first, and an empty folder adds no item.
        foreach (var file in Directory.EnumerateFiles(sourceDirectory))
        {
            long size;
            try { size = new FileInfo(file).Length; }
            catch { continue; }
            queue.Add(new TransferItem(file, Path.Combine(destinationDirectory, Path.GetFileName(file)), size));
        }
        foreach (var sub in Directory.EnumerateDirectories(sourceDirectory))
        {
            AddFolder(sub, Path.Combine(destinationDirectory, Path.GetFileName(sub)), queue);
        }
    }

    public static long TotalBytes(IEnumerable<TransferItem> queue)
    {
        // Uses the sizes recorded when the plan was built, not the files' current lengths.
        return queue.Sum(i => i.Size);
    }
}
