/*
 * Persists a LayoutState as a versioned JSON document and avoids overwriting anything it cannot
 * read as its own format. Each read is classed as Missing, Supported, Unsupported, Corrupt or
 * Unavailable. The constructor loads the main file and falls back to its ".bak" copy. Corrupt
 * bytes are copied to a uniquely named ".corrupt-" file before they can be replaced. An
 * unsupported version, an unreadable file or a failed copy makes the store read-only for its
 * lifetime, and Save then returns false. Save rereads the target each time, writes a write-through
 * temp file, then moves or replaces it into place, keeping the last good file as ".bak".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Xml;

namespace ReferToCompendium
{
    /// <summary>
    /// Serialized form of one id and its collapsed flag; "id" is required, so an entry without it
    /// fails to deserialize.
    /// </summary>
    [DataContract]
    internal sealed class LayoutEntry
    {
        [DataMember(Name = "id", Order = 0, IsRequired = true)]
        public string Id = string.Empty;

        [DataMember(Name = "collapsed", Order = 1)]
        public bool Collapsed;
    }

    public sealed class LayoutStore
    {
        private const int CurrentVersion = 1;
        /// <summary>
        /// 2 &lt;&lt; 20 is 2,097,152 bytes, the cap for reading and writing the file and for
        /// single strings and arrays in the JSON reader.
        /// </summary>
        private const int MaximumBytes = 2 << 20;
        private const int MaximumEntries = 4096;
        private const int MaximumIdLength = 4096;

        private readonly string path;
        /// <summary>
        /// preserved holds path-plus-SHA-256 markers for corrupt contents already copied, so
        /// repeated saves over the same bad file make one copy, not one per save.
        /// </summary>
        private readonly HashSet<string> preserved = new HashSet<string>(StringComparer.Ordinal);
        private readonly Action<string> warning;
        /// <summary>
        /// readOnly only ever changes from false to true; nothing here clears it.
        /// </summary>
        private bool readOnly;

        public LayoutState State { get; private set; }

        public LayoutStore(string path, Action<string> warning)
        {
            this.path = Path.GetFullPath(path ?? throw new ArgumentNullException("path"));
            // A null warning becomes a no-op, so the rest of the class calls it without checks.
            this.warning = warning ?? delegate { };
            State = new LayoutState();
            Load();
        }

        public bool Save()
        {
            if (readOnly)
                return false;

            string temp = null;
            try
            {
                // The target is reread on every save, so a file that changed on disk since
                // loading, such as one with another format version, is caught before it is
                // overwritten.
                ReadResult current = Read(path);
                if (current.Kind == ReadKind.Unsupported || current.Kind == ReadKind.Unavailable)
                {
                    Block(current.Message);
                    return false;
                }
                // Corrupt content is copied aside first; if that copy fails, Preserve has already
                // blocked saving.
                if (current.Kind == ReadKind.Corrupt && !Preserve(path, current.Bytes))
                    return false;

                List<LayoutEntry> entries = State.Snapshot();
                // Duplicate or invalid ids throw SerializationException, which the catch below
                // turns into a warning and a false result.
                Validate(entries);

                byte[] output;
                using (MemoryStream stream = new MemoryStream())
                {
                    LayoutDocument document = new LayoutDocument
                    {
                        Version = CurrentVersion,
                        Entries = entries
                    };
                    Serializer(typeof(LayoutDocument)).WriteObject(stream, document);
                    // The size is checked in memory, so an oversize layout never reaches the disk.
                    if (stream.Length > MaximumBytes)
                        throw new SerializationException("Layout exceeds the maximum file size.");
                    output = stream.ToArray();
                }

                string directory = Path.GetDirectoryName(path);
                if (directory == null)
                    throw new IOException("Layout path has no parent directory.");
                Directory.CreateDirectory(directory);

                temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                WriteNew(temp, output);
                // With no existing file the temp is just renamed. Otherwise File.Replace swaps it
                // in and keeps the old file as ".bak" only when it was a supported layout, so a
                // corrupt file never replaces a good backup.
                if (current.Kind == ReadKind.Missing)
                {
                    File.Move(temp, path);
                }
                else
                {
                    string backup = current.Kind == ReadKind.Supported
                        ? path + ".bak"
                        : null;
                    File.Replace(temp, path, backup, ignoreMetadataErrors: true);
                }
                // Clearing temp tells the finally block the file has been moved and must not be
                // deleted.
                temp = null;
                return true;
            }
            catch (Exception exception) when (IsFileOrDataError(exception))
            {
                warning("Could not save compendium layout: " + exception.Message);
                return false;
            }
            finally
            {
                // After a failure the temp file is removed; a file or data error during that
                // removal is only warned about.
                if (temp != null)
                {
                    try { File.Delete(temp); }
                    catch (Exception cleanupException) when (IsFileOrDataError(cleanupException))
                    { warning("Could not remove layout temporary file: " + cleanupException.Message); }
                }
            }
        }

        private void Load()
        {
            ReadResult current = Read(path);
            // State keeps the empty LayoutState set by the constructor if neither the main file
            // nor its backup is usable.
            if (current.Kind == ReadKind.Supported)
            {
                State = current.State;
                return;
            }
            // An unsupported or unreadable main file blocks saving and skips the backup, so that
            // file is left alone.
            if (current.Kind == ReadKind.Unsupported || current.Kind == ReadKind.Unavailable)
            {
                Block(current.Message);
                return;
            }
            // A Missing or Corrupt main file falls through to the backup; corrupt bytes are copied
            // aside first.
            if (current.Kind == ReadKind.Corrupt)
            {
                warning("Compendium layout is invalid; trying its backup. " + current.Message);
                if (!Preserve(path, current.Bytes))
                    readOnly = true;
            }

            ReadResult backup = Read(path + ".bak");
            if (backup.Kind == ReadKind.Supported)
            {
                State = backup.State;
                warning("Recovered compendium layout from its backup.");
                return;
            }
            if (backup.Kind == ReadKind.Unsupported || backup.Kind == ReadKind.Unavailable)
            {
                Block(backup.Message);
                return;
            }
            // If both copies are missing or corrupt, the layout stays empty, and saving stays
            // allowed once the bad bytes are preserved.
            if (backup.Kind == ReadKind.Corrupt)
            {
                warning("Compendium layout backup is invalid; using an empty layout. " + backup.Message);
                if (!Preserve(path + ".bak", backup.Bytes))
                    readOnly = true;
            }
        }

        private ReadResult Read(string source)
        {
            byte[] bytes;
            try
            {
                using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (MemoryStream buffer = new MemoryStream())
                {
                    // Length is checked before and again during reading, so a file that grows
                    // mid-read is still capped.
                    if (input.Length > MaximumBytes)
                        return new ReadResult(ReadKind.Unavailable, "Layout is larger than the supported read limit: " + source);
                    byte[] chunk = new byte[8192];
                    int count;
                    while ((count = input.Read(chunk, 0, chunk.Length)) != 0)
                    {
                        if (buffer.Length + count > MaximumBytes)
                            return new ReadResult(ReadKind.Unavailable, "Layout grew beyond the supported read limit: " + source);
                        buffer.Write(chunk, 0, count);
                    }
                    bytes = buffer.ToArray();
                }
            }
            catch (FileNotFoundException)
            {
                // A missing file or directory is the normal first-run case, not an error.
                return new ReadResult(ReadKind.Missing);
            }
            catch (DirectoryNotFoundException)
            {
                return new ReadResult(ReadKind.Missing);
            }
            catch (Exception exception) when (IsFileOrDataError(exception))
            {
                return new ReadResult(ReadKind.Unavailable, exception.Message);
            }

            try
            {
                // The header is read on its own first, so a document with another version is
                // reported Unsupported even when its entries have a shape this code cannot parse.
                LayoutHeader header = (LayoutHeader)Deserialize(typeof(LayoutHeader), bytes);
                if (header == null)
                    throw new SerializationException("Missing layout object.");
                if (header.Version != CurrentVersion)
                    return new ReadResult(ReadKind.Unsupported,
                        "Unsupported layout format " + header.Version + "; preserving " + source + " without changes.");

                LayoutDocument document = (LayoutDocument)Deserialize(typeof(LayoutDocument), bytes);
                Validate(document.Entries);
                return new ReadResult(ReadKind.Supported) { State = LayoutState.FromEntries(document.Entries) };
            }
            catch (Exception exception) when (IsFileOrDataError(exception))
            {
                // Corrupt results keep the raw bytes so Preserve can copy exactly what was on
                // disk.
                return new ReadResult(ReadKind.Corrupt, exception.Message) { Bytes = bytes };
            }
        }

        private bool Preserve(string source, byte[] bytes)
        {
            string marker;
            // The marker ties a copy to both the path and the exact contents, so a corrupt file
            // whose bytes change is copied again.
            using (SHA256 sha = SHA256.Create())
                marker = source + ":" + Convert.ToBase64String(sha.ComputeHash(bytes));
            if (preserved.Contains(marker))
                return true;

            try
            {
                // A UTC timestamp plus a GUID makes the name unique, and WriteNew's CreateNew mode
                // fails rather than overwrite an existing file.
                string destination = source + ".corrupt-" +
                    DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ", CultureInfo.InvariantCulture) +
                    "-" + Guid.NewGuid().ToString("N");
                WriteNew(destination, bytes);
                preserved.Add(marker);
                warning("Preserved invalid compendium layout as " + destination);
                return true;
            }
            catch (Exception exception) when (IsFileOrDataError(exception))
            {
                // Without a preserved copy, a save could destroy the only copy of the bad data, so
                // the store becomes read-only.
                Block("Cannot preserve invalid layout; saving is disabled to avoid data loss. " + exception.Message);
                return false;
            }
        }

        private void Block(string message)
        {
            readOnly = true;
            warning(message + " Layout saving is disabled for this session.");
        }

        private sealed class ReadResult
        {
            public readonly ReadKind Kind;
            public readonly string Message;
            public byte[] Bytes = Array.Empty<byte>();
            public LayoutState State;

            public ReadResult(ReadKind kind, string message = "")
            {
                Kind = kind;
                Message = message;
            }
        }

        private enum ReadKind
        {
            Missing,
            Supported,
            Unsupported,
            Corrupt,
            Unavailable
        }

        /// <summary>
        /// Only "version" is read; the data-contract serializer ignores other members.
        /// </summary>
        [DataContract]
        private sealed class LayoutHeader
        {
            [DataMember(Name = "version", IsRequired = true)]
            public int Version { get; set; }
        }

        [DataContract]
        private sealed class LayoutDocument
        {
            [DataMember(Name = "version", Order = 0, IsRequired = true)]
            public int Version;

            [DataMember(Name = "entries", Order = 1, IsRequired = true)]
            public List<LayoutEntry> Entries = new List<LayoutEntry>();
        }

        private static object Deserialize(Type type, byte[] bytes)
        {
            // Quotas cap nesting depth at 32 and string and array sizes at MaximumBytes, so
            // oversized or deeply nested input fails during reading.
            XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas
            {
                MaxDepth = 32,
                MaxStringContentLength = MaximumBytes,
                MaxArrayLength = MaximumBytes,
                MaxBytesPerRead = MaximumBytes,
                MaxNameTableCharCount = 65536
            };
            using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(bytes, quotas))
            {
                object value = Serializer(type).ReadObject(reader);
                if (value == null)
                    throw new SerializationException("Missing layout object.");
                // MoveToContent returns None only at the end of input, so trailing data after the
                // object, such as a second object, marks the file corrupt.
                if (reader.MoveToContent() != XmlNodeType.None)
                    throw new SerializationException("Unexpected data after layout object.");
                return value;
            }
        }

        private static DataContractJsonSerializer Serializer(Type type)
        {
            // MaxItemsInObjectGraph caps how many objects one read or write may create; 32768
            // allows 8 per entry at the 4096-entry limit.
            return new DataContractJsonSerializer(type, new DataContractJsonSerializerSettings
            {
                MaxItemsInObjectGraph = 32768
            });
        }

        private static void Validate(List<LayoutEntry> entries)
        {
            // The same entry-count and id rules run on both load and save.
            if (entries == null || entries.Count > MaximumEntries)
                throw new SerializationException("Invalid layout entry count.");

            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (LayoutEntry entry in entries)
            {
                if (entry == null || string.IsNullOrEmpty(entry.Id) || entry.Id.Length > MaximumIdLength || !seen.Add(entry.Id))
                    throw new SerializationException("Layout has an invalid or duplicate entry ID.");
            }
        }

        private static void WriteNew(string destination, byte[] bytes)
        {
            // CreateNew fails if the name already exists, and WriteThrough plus Flush(true) push
            // the bytes to disk before any rename or replace.
            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(flushToDisk: true);
            }
        }

        private static bool IsFileOrDataError(Exception exception)
        {
            // Only these exception types count as expected failures; any other exception
            // propagates out of Read, Save and Preserve.
            return exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is SerializationException ||
                exception is XmlException ||
                exception is ArgumentException ||
                exception is System.Security.SecurityException ||
                exception is NotSupportedException ||
                exception is FormatException;
        }
    }
}
