using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FloraSetup
{
    /// <summary>
    /// Reads the release archive: a .tar inside a .gz. Implemented here because the
    /// legacy .NET Framework has no tar reader, and .NET (Core) on the user's machine
    /// cannot be required.
    /// </summary>
    static class TarGz
    {
        /// <summary>
        /// Per-file limit of 1 GiB; the total limit below is 3 GiB, and entries are capped at
        /// 20000.
        /// </summary>
        const long MaxEntryBytes = 1L << 30;
        const long MaxTotalBytes = 3L << 30;
        const int MaxEntries = 20000;

        public static List<FileEntry> Extract(string archive, string dest, Action<double> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(dest);

            var files = new List<FileEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool sawEnd;

            using (var fs = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            using (var gz = new GZipStream(fs, CompressionMode.Decompress))
            {
                // The FileStream is passed in only so progress can be reported as compressed bytes
                // consumed.
                sawEnd = ExtractStream(gz, dest, files, seen, progress, ct, fs);

                var rest = new byte[1 << 16];
                // Drains what follows the tar terminator so the whole gzip stream, including its
                // trailer, is read.
                while (gz.Read(rest, 0, rest.Length) > 0) { }
            }

            // Checked after draining: an archive missing the two zero blocks is treated as
            // truncated, even if every entry it held was extracted.
            if (!sawEnd) throw Incomplete();
            if (files.Count == 0) throw new SetupException("The archive is empty.");

            progress(1.0);
            return files;
        }

        static bool ExtractStream(Stream tar, string dest, List<FileEntry> files,
            HashSet<string> seen, Action<double> progress, CancellationToken ct, FileStream disk)
        {
            var hdr = new byte[512];
            var buf = new byte[1 << 16];
            string paxPath = null;         // from a PAX record
            long paxSize = -1;

            long total = 0;
            int entries = 0;

            string gnuLongPath = null;
            int zeroRun = 0;
            bool sawEnd = false;

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                int n = ReadFully(tar, hdr, 512);
                if (n == 0) break;                       // EOF without the 2-block terminator
                if (n < 512) throw Incomplete();

                if (IsZero(hdr))
                {
                    // Only two consecutive zero blocks mark the end; a single one is skipped.
                    if (++zeroRun >= 2) { sawEnd = true; break; }
                    continue;
                }
                zeroRun = 0;

                // Validating the checksum before trusting any field turns random or truncated data
                // into an error instead of garbage entries.
                if (!ChecksumOk(hdr)) throw new SetupException("The archive is corrupt (bad header checksum).");

                string name = Text(hdr, 0, 100);

                // USTAR: a long name is prefix + '/' + name.
                if (Text(hdr, 257, 5) == "ustar")
                {
                    string prefix = Text(hdr, 345, 155);
                    if (prefix.Length > 0) name = prefix + "/" + name;
                }

                long size = Number(hdr, 124, 12);
                char type = (char)hdr[156];

                // GNU long-name extension.
                if (type == 'L')
                {
                    // Metadata records are capped at 1 MiB so a forged size cannot force a huge
                    // allocation.
                    if (size < 0 || size > (1L << 20)) throw new SetupException("The archive contains an oversized metadata record.");
                    var raw = new byte[size];
                    if (ReadFully(tar, raw, (int)size) < size) throw Incomplete();
                    SkipPadding(tar, size);
                    // The long name applies only to the next real entry and is cleared after it.
                    gnuLongPath = Encoding.UTF8.GetString(raw).TrimEnd('\0', '\n');
                    continue;
                }

                // PAX extended header: "len key=value".
                if (type == 'x' || type == 'g' || type == 'K')
                {
                    if (size < 0 || size > (1 << 20)) throw new SetupException("The archive contains an oversized metadata record.");
                    var raw = new byte[size];
                    if (ReadFully(tar, raw, (int)size) < size) throw Incomplete();
                    SkipPadding(tar, size);
                    // Global ('g') and 'K' records are read and skipped; only per-entry 'x'
                    // records change path or size.
                    if (type == 'x') ParsePax(raw, ref paxPath, ref paxSize);
                    continue;
                }

                // A PAX path takes precedence over a GNU long name, which takes precedence over
                // the header name.
                if (paxPath != null) name = paxPath;
                else if (gnuLongPath != null) name = gnuLongPath;
                if (paxSize >= 0) size = paxSize;

                gnuLongPath = null;
                paxPath = null; paxSize = -1;

                if (++entries > MaxEntries) throw new SetupException("The archive contains too many entries.");

                bool isDir = type == '5';
                bool isFile = type == '0' || type == '\0' || type == '7';   // '7' = contiguous file

                // Links and device entries are rejected outright, so nothing can be written
                // outside dest through a link.
                if (!isDir && !isFile)
                    throw new SetupException("The archive contains a link or special file (\"" + type + "\"), which is not allowed.");

                // SafeRelative decides which names are acceptable; an empty result means the name
                // maps to no file.
                string rel = FsUtil.SafeRelative(name);

                if (isDir)
                {
                    if (rel.Length > 0) Directory.CreateDirectory(FsUtil.Combine(dest, rel));
                    continue;
                }

                if (rel.Length == 0) throw new SetupException("The archive contains a file with no name.");
                if (size < 0 || size > MaxEntryBytes) throw new SetupException("The archive contains an oversized file: " + rel);

                total += size;
                if (total > MaxTotalBytes) throw new SetupException("The archive expands to an unreasonable size.");

                // Compared case-insensitively, matching Windows, so "A.dll" and "a.dll" count as
                // the same file.
                if (!seen.Add(rel)) throw new SetupException("The archive contains the same file twice: " + rel);

                string target = FsUtil.Combine(dest, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target));

                string sha;
                // CreateNew throws if the target already exists, so no existing file is ever
                // overwritten.
                using (var fileStream = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16))
                using (var sha256 = SHA256.Create())
                {
                    long left = size;
                    while (left > 0)
                    {
                        // The read is capped at the remaining size so the stream stays aligned on
                        // the next 512-byte header.
                        int want = (int)Math.Min(buf.Length, left);
                        int read = tar.Read(buf, 0, want);
                        if (read <= 0) throw Incomplete();
                        fileStream.Write(buf, 0, read);
                        sha256.TransformBlock(buf, 0, read, null, 0);
                        left -= read;
                    }
                    // The hash is computed while writing, so the file is never read back to verify
                    // it.
                    sha256.TransformFinalBlock(buf, 0, 0);
                    sha = FsUtil.Hex(sha256.Hash);
                }

                SkipPadding(tar, size);
                files.Add(new FileEntry { Path = rel, Size = size, Sha256 = sha });

                if (disk.Length > 0) progress((double)disk.Position / disk.Length);
            }

            return sawEnd;
        }

        static SetupException Incomplete()
        {
            return new SetupException("The archive is incomplete or truncated. Please retry the download.");
        }

        static int ReadFully(Stream s, byte[] buf, int count)
        {
            int total = 0;
            while (total < count)
            {
                int r = s.Read(buf, total, count - total);
                if (r <= 0) break;
                total += r;
            }
            return total;
        }

        static void SkipPadding(Stream s, long size)
        {
            // Data is padded to 512 bytes. Example: size 1000 leaves 24 padding bytes; size 1024
            // leaves none.
            int pad = (int)((512 - size % 512) % 512);
            if (pad > 0 && ReadFully(s, new byte[pad], pad) < pad) throw Incomplete();
        }

        static bool IsZero(byte[] b)
        {
            for (int i = 0; i < b.Length; i++) if (b[i] != 0) return false;
            return true;
        }

        // tar computes the header checksum with the checksum field itself read as blanks.
        static bool ChecksumOk(byte[] h)
        {
            long stored = Number(h, 148, 8);
            long sum = 0;
            for (int i = 0; i < 512; i++)
                sum += (i >= 148 && i < 156) ? 32 : h[i];
            return sum == stored;
        }

        static string Text(byte[] b, int off, int len)
        {
            int end = off;
            while (end < off + len && b[end] != 0) end++;
            return Encoding.UTF8.GetString(b, off, end - off);
        }

        static long Number(byte[] b, int off, int len)
        {
            // A high bit in the first byte marks a big-endian binary number, used for sizes too
            // large for octal.
            if ((b[off] & 0x80) != 0)   // base-256
            {
                long v = b[off] & 0x7F;
                for (int i = 1; i < len; i++)
                {
                    v = (v << 8) | b[off + i];
                    // Values above 2^50 or negative return -1, which every caller rejects as
                    // invalid.
                    if (v < 0 || v > (1L << 50)) return -1;
                }
                return v;
            }

            long x = 0;
            bool any = false;
            for (int i = off; i < off + len; i++)
            {
                byte c = b[i];
                // Leading NULs and spaces are skipped; after a digit, the first NUL or space ends
                // the number.
                if (c == 0 || c == 32) { if (any) break; continue; }
                if (c < '0' || c > '7') return -1;
                x = x * 8 + (c - '0');
                any = true;
            }
            return x;
        }

        static void ParsePax(byte[] data, ref string path, ref long size)
        {
            int i = 0;
            while (i < data.Length)
            {
                int sp = Array.IndexOf(data, (byte)' ', i);
                if (sp < 0) break;

                // Each record begins with its own decimal total length; a bad or overlong length
                // stops parsing, keeping the values read so far.
                if (!int.TryParse(Encoding.ASCII.GetString(data, i, sp - i), out int len) || len <= 0 || i + len > data.Length)
                    break;

                string record = Encoding.UTF8.GetString(data, sp + 1, i + len - sp - 1).TrimEnd('\n');
                int eq = record.IndexOf('=');
                if (eq > 0)
                {
                    string key = record.Substring(0, eq);
                    string val = record.Substring(eq + 1);
                    if (key == "path") path = val;
                    else if (key == "size") { long v; if (long.TryParse(val, out v)) size = v; }
                }

                // Advances by the declared length, which includes the length digits, the space and
                // the newline.
                i += len;
            }
        }
    }
}
