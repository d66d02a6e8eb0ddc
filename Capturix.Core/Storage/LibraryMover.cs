/*
 * Lists a folder's files with one of four capture extensions, compared without case, and moves
 * them to another folder. Name clashes are resolved by renaming. Files whose move fails with an IO
 * or access error are collected instead of stopping the run.
 */
namespace Capturix.Core.Storage;

/// <summary>Traslada las capturas y grabaciones de una carpeta a otra.</summary>
public static class LibraryMover
{
    private static readonly string[] Extensions = [".cpx", ".png", ".mp4", ".gif"];

    /// <summary>
    /// A missing folder gives an empty list, and subfolders are not searched.
    /// </summary>
    public static IReadOnlyList<string> CapturesIn(string folder) =>
        Directory.Exists(folder)
            ? Directory.GetFiles(folder).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList()
            : [];

    /// <summary>Mueve todas; las que no se pueden mover se quedan y se devuelven.</summary>
    public static (int Moved, IReadOnlyList<string> Failed) MoveAll(string from, string to)
    {
        Directory.CreateDirectory(to);
        int moved = 0;
        var failed = new List<string>();
        foreach (var file in CapturesIn(from))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            var target = Path.Combine(to, Path.GetFileName(file));
            // "a.png" becomes "a (2).png", then "a (3).png". Each file is numbered on its own, so
            // a .cpx and its .png can get different numbers.
            for (int n = 2; File.Exists(target); n++)
                target = Path.Combine(to, $"{name} ({n}){Path.GetExtension(file)}");
            try
            {
                File.Move(file, target);
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Add(file);
            }
        }
        return (moved, failed);
    }
}
