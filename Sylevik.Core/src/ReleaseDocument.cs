using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The signed release DOCUMENT — what tells the client that a build exists, where every piece of it lives and how to
    /// check it. This is the schema the PUBLISHER writes and the CLIENT reads.
    ///
    /// A document is one of two kinds. An INSTALLER release carries the MSIX itself. A BLOB release carries no package at
    /// all, only the files listed in it.
    ///
    /// Kept deliberately free of dependencies on the rest of the libraries — it only knows how to read and describe
    /// itself.
    /// </summary>
    public sealed class ReleaseDocument
    {
        private readonly List<ReleaseFile> _files = new List<ReleaseFile>();
        private readonly List<string> _delete = new List<string>();

        /// <summary>
        /// Private, so a document only comes from TryParse. TryParse either fills it or hands back
        /// null.
        /// </summary>
        private ReleaseDocument()
        {
            // Every string starts as an empty string, never null.
            Build = string.Empty;
            Arch = string.Empty;
            Channel = string.Empty;
            Version = string.Empty;
            MinSupported = string.Empty;
            Notes = string.Empty;
            BlobBase = string.Empty;
            // Installer is also what a missing or empty `kind` resolves to below.
            Kind = ReleaseKind.Installer;
        }

        public ReleaseKind Kind { get; private set; }

        /// <summary>True when the document parsed but its validity has lapsed. Set outside the parser; a lapsed release
        /// is reported beside the release, never instead of it.</summary>
        public bool Expired { get; internal set; }

        /// <summary>The release's number. It is what the client's monotonic floor is measured in. A document without one
        /// is refused.</summary>
        public long Seq { get; private set; }

        /// <summary>The build this release is published for.</summary>
        public string Build { get; private set; }

        /// <summary>The architecture this release serves — `x64`, `arm64`, `x86`.</summary>
        public string Arch { get; private set; }

        /// <summary>The channel this release is published to, e.g. `prod` or `pilot`.</summary>
        public string Channel { get; private set; }

        /// <summary>The application version this release installs.</summary>
        public string Version { get; private set; }

        public DateTime IssuedAt { get; private set; }

        /// <summary>When it stops being a release you should take.</summary>
        public DateTime NotAfter { get; private set; }

        public bool Mandatory { get; private set; }
        public string MinSupported { get; private set; }
        public string Notes { get; private set; }
        /// <summary>
        /// Each read wraps the live list in a new read-only view. Callers cannot add or remove
        /// entries, but every access allocates.
        /// </summary>
        public ReadOnlyCollection<ReleaseFile> Files { get { return new ReadOnlyCollection<ReleaseFile>(_files); } }
        public ReadOnlyCollection<string> Delete { get { return new ReadOnlyCollection<string>(_delete); } }

        /// <summary>
        /// The one URL path every file in this document is served under, or empty when the document does not name one.
        /// </summary>
        public string BlobBase { get; private set; }

        /// <summary>
        /// Accept `bytes` as the release document, or explain how not.
        ///
        /// The document is read as UTF-8 with no byte-order mark — exactly what the publisher writes — and parsed by the
        /// dependency-free reader alongside this one.
        /// </summary>
        public static bool TryParse(byte[] document, out ReleaseDocument release, out string error)
        {
            release = null;
            error = null;

            Dictionary<string, object> root;
            if (!ReleaseJson.TryReadObject(document, out root, out error)) return false;

            // The type tag is checked first because it is the cheapest way to turn "you fetched the wrong object" into a
            // specific complaint instead of "malformed document".
            if (!string.Equals(Json.GetString(root, "type"), "sylevik.release", StringComparison.Ordinal))
            {
                error = "документ не является описанием релиза";
                return false;
            }

            ReleaseDocument parsed = new ReleaseDocument
            {
                Seq = (long)ReleaseJson.GetDouble(root, "seq", -1),
                Build = Json.GetString(root, "build") ?? string.Empty,
                Arch = Json.GetString(root, "arch") ?? string.Empty,
                Channel = Json.GetString(root, "channel") ?? string.Empty,
                Version = Json.GetString(root, "version") ?? string.Empty,
                IssuedAt = ReleaseJson.ParseUtc(Json.GetString(root, "issuedAt")),
                NotAfter = ReleaseJson.ParseUtc(Json.GetString(root, "notAfter")),
                Mandatory = Json.GetBool(root, "mandatory", false),
                MinSupported = Json.GetString(root, "minSupported") ?? string.Empty,
                Notes = Json.GetString(root, "notes") ?? string.Empty,
                BlobBase = Json.GetString(root, "blobBase") ?? string.Empty
            };
            if (parsed.Seq < 0)
            {
                error = "в документе релиза нет номера seq";
                return false;
            }
            // Only seq and version are required here. Build, arch and channel may stay empty.
            if (parsed.Version.Length == 0)
            {
                error = "в документе релиза нет версии";
                return false;
            }

            // Default first: a release document without `kind` is an installer release. An UNKNOWN kind is an error and
            // not a fallback.
            string kind = Json.GetString(root, "kind");
            // Compared ordinally, so "Installer" or "BLOBS" is an unknown kind and refused.
            if (string.IsNullOrEmpty(kind) || string.Equals(kind, "installer", StringComparison.Ordinal))
                parsed.Kind = ReleaseKind.Installer;
            else if (string.Equals(kind, "blobs", StringComparison.Ordinal))
                parsed.Kind = ReleaseKind.Blobs;
            else { error = "неизвестный вид релиза: " + kind; return false; }

            object filesValue;
            if (root.TryGetValue("files", out filesValue))
            {
                List<object> files = filesValue as List<object>;
                // A `files` value that is not an array is ignored rather than refused, and entries
                // that are not objects are skipped.
                if (files != null) foreach (object fileValue in files)
                {
                    Dictionary<string, object> file = fileValue as Dictionary<string, object>;
                    // A missing size becomes 0. Path and sha256 are passed on as read, null
                    // included, with no check here.
                    if (file != null)
                        parsed._files.Add(new ReleaseFile(
                            Json.GetString(file, "path"),
                            (long)ReleaseJson.GetDouble(file, "size", 0),
                            Json.GetString(file, "sha256")));
                }
            }

            object deleteValue;
            if (root.TryGetValue("delete", out deleteValue))
            {
                List<object> delete = deleteValue as List<object>;
                if (delete != null) foreach (object entry in delete)
                {
                    string path = entry as string;
                    // Empty and non-string entries are dropped. Duplicates are kept.
                    if (!string.IsNullOrEmpty(path)) parsed._delete.Add(path);
                }
            }

            // `release` is set only on success, so every failing path leaves it null.
            release = parsed;
            return true;
        }
    }
}
