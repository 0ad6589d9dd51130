namespace ZaltaNor.Automation.Core.Triggers;

using ZaltaNor.Automation.Core.Localization;

internal static class FolderMoves
{
    /// <summary>
    /// Deletion failures are swallowed, so a locked or read-only marker is left in place without
    /// failing the caller.
    /// </summary>
    public static void RemoveOriginMarker(string workFolder)
    {
        string markerPath = Path.Combine(workFolder, FolderTriggerSource.OriginMarkerName);
        try
        {
            if (File.Exists(markerPath))
            {
                File.Delete(markerPath);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Moves the file into the directory under its own name, or "stem (n).ext" for n from 1 to 5000
    /// when that name is taken; an existing file is never overwritten.
    /// </summary>
    public static string MoveAvoidingCollision(string sourcePath, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        string fileName = Path.GetFileName(sourcePath);
        string stem = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);

        for (int attempt = 0; attempt <= 5000; attempt++)
        {
            string candidateName = attempt == 0 ? fileName : stem + " (" + attempt + ")" + extension;
            string candidate = Path.Combine(destinationDirectory, candidateName);
            try
            {
                File.Move(sourcePath, candidate, overwrite: false);
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate))
            {
                // A same-named item is already in destination - try the next suffix.
            }
        }

        throw new IOException(CoreText.Format("Folder_TooManyCollisions", Path.GetFileName(sourcePath), destinationDirectory));
    }
}
