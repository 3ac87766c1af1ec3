using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FloraSetup
{
    /// <summary>
    /// Path checks, hashing and best-effort deletion. Paths compare case-insensitively, as
    /// Windows paths do.
    /// </summary>
    internal static class FsUtil
    {
        /// <summary>Characters Windows does not allow in a file or folder name.</summary>
        private static readonly char[] Forbidden = "<>:\"|?*".ToCharArray();

        /// <summary>
        /// True when the full path lies inside dir; dir itself does not count.
        /// </summary>
        public static bool IsUnder(string dir, string path)
        {
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                          + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a tar entry name into a relative path with '/' separators. Absolute names, drive
        /// letters, ".." and characters Windows forbids are rejected; a name that maps to the root
        /// itself returns "".
        /// </summary>
        public static string SafeRelative(string name)
        {
            string n = (name ?? "").Replace('\\', '/');
            if (n.StartsWith("/", StringComparison.Ordinal))
            {
                throw Unsafe(name);
            }

            var parts = new List<string>();
            foreach (string seg in n.Split('/'))
            {
                if (seg.Length == 0 || seg == ".")
                {
                    continue;
                }

                // ':' also covers drive letters and alternate data streams.
                if (seg == ".." || seg.IndexOfAny(Forbidden) >= 0 || seg.Any(c => c < ' '))
                {
                    throw Unsafe(name);
                }

                parts.Add(seg);
            }

            return string.Join("/", parts);
        }

        private static SetupException Unsafe(string name)
        {
            return new SetupException("The archive contains an unsafe file name: \"" + name + "\".");
        }

        /// <summary>
        /// Joins root with a '/'-separated relative path; throws if the result leaves root, since
        /// manifest paths come from a file the user can edit.
        /// </summary>
        public static string Combine(string root, string rel)
        {
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!IsUnder(root, full))
            {
                throw new SetupException("The path \"" + rel + "\" points outside " + root + ".");
            }

            return full;
        }

        public static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("X2"));
            }

            return sb.ToString();
        }

        public static string Sha256Hex(string path)
        {
            using (var sha256 = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            {
                return Hex(sha256.ComputeHash(fs));
            }
        }

        /// <summary>
        /// True only for a file starting "MZ" whose e_lfanew (offset 0x3C) points at "PE\0\0"
        /// inside the file; false on any error.
        /// </summary>
        public static bool IsPortableExecutable(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new BinaryReader(fs))
                {
                    if (fs.Length < 0x40 || reader.ReadUInt16() != 0x5A4D)
                    {
                        return false;
                    }

                    fs.Position = 0x3C;
                    long pe = reader.ReadUInt32();
                    if (pe + 4 > fs.Length)
                    {
                        return false;
                    }

                    fs.Position = pe;
                    return reader.ReadUInt32() == 0x00004550;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes everything under dir except the top-level names in preserve, clearing read-only
        /// attributes, and dir itself when removeRoot is set. Never throws: returns what could not
        /// be deleted.
        /// </summary>
        public static List<string> DeleteTree(string dir, HashSet<string> preserve, bool removeRoot)
        {
            var left = new List<string>();
            if (!Directory.Exists(dir))
            {
                return left;
            }

            try
            {
                foreach (string entry in Directory.GetFileSystemEntries(dir))
                {
                    if (preserve == null || !preserve.Contains(Path.GetFileName(entry)))
                    {
                        DeleteEntry(entry, left);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not list " + dir, ex);
                left.Add(dir);
            }

            if (removeRoot && left.Count == 0)
            {
                DeleteEntry(dir, left);
            }

            return left;
        }

        private static void DeleteEntry(string path, List<string> left)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    // A linked folder is removed as a link; what it points at is not ours.
                    if ((attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        foreach (string entry in Directory.GetFileSystemEntries(path))
                        {
                            DeleteEntry(entry, left);
                        }
                    }

                    Directory.Delete(path, false);
                }
                else
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                // A folder whose contents are already listed is not listed again.
                if (!left.Any(p => IsUnder(path, p)))
                {
                    Log.Error("Could not delete " + path, ex);
                    left.Add(path);
                }
            }
        }

        /// <summary>True when it removed an existing empty folder; never throws.</summary>
        public static bool TryRemoveEmptyDir(string dir)
        {
            try
            {
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    Directory.Delete(dir);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not remove " + dir, ex);
            }

            return false;
        }
    }
}
