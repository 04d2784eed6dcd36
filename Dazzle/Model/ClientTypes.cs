using System;
using System.Collections.Generic;
using System.Linq;

namespace Dazzle.Model
{
    /// <summary>The kinds of client a resource runs on, as its store names them (the preferred first).</summary>
    public class ClientTypes : List<string>
    {
        /// <summary>Streamed to the machine (online, or offline when the resource allows it).</summary>
        public const string RADE = "rade";

        /// <summary>Run in a session on a server.</summary>
        public const string ICA30 = "ica30";

        /// <summary>The client types of the text ToString gives.</summary>
        public static ClientTypes Parse(string text)
        {
            ClientTypes types = new ClientTypes();
            types.AddRange(text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            return types;
        }

        public override string ToString()
        {
            return string.Join(",", this);
        }

        /// <summary>The client types the installer and launcher know: rade becomes radeOffline or radeOnline.</summary>
        public ClientTypes ToInstallerClientTypes(bool supportsOfflineUse)
        {
            ClientTypes types = new ClientTypes();
            types.AddRange(this.Select(t => t != RADE ? t : supportsOfflineUse ? "radeOffline" : "radeOnline"));
            return types;
        }

        public string ToExtensionClientTypes(bool supportsOfflineUse)
        {
            return ToInstallerClientTypes(supportsOfflineUse).ToString();
        }
    }

    /// <summary>A file type a resource opens: its name, description, the parameters it is started with and its extensions.</summary>
    public class FileType
    {
        public FileType(string name, string description, string parameters)
        {
            Name = name;
            Description = description;
            Parameters = parameters;
            Extensions = new List<FileExtension>();
        }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public string Parameters { get; private set; }

        public IList<FileExtension> Extensions { get; private set; }

        public override bool Equals(object obj)
        {
            FileType other = obj as FileType;
            return other != null && other.Name == Name && other.Description == Description && other.Parameters == Parameters
                && other.Extensions.Select(e => e.Name).SequenceEqual(Extensions.Select(e => e.Name));
        }

        public override int GetHashCode()
        {
            return (Name ?? "").GetHashCode();
        }
    }

    public class FileExtension
    {
        public FileExtension(string name)
        {
            Name = name;
        }

        /// <summary>The extension with its dot, e.g. ".txt".</summary>
        public string Name { get; private set; }
    }
}
