// Stand-in for AutoCAD's prompt options, keywords and results (Autodesk.AutoCAD.EditorInput): written from LanraLor's callers only.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        Keyword = -5005,
        Cancel = -5002,
        Error = -5001,
        None = 5000,
        OK = 5100,
    }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }

        public string StringResult { get; }
    }

    public sealed partial class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string stringResult, Point3d value)
            : base(status, stringResult)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public sealed partial class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string stringResult, ObjectId objectId)
            : base(status, stringResult)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; }
    }

    public sealed partial class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string stringResult, double value)
            : base(status, stringResult)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public sealed partial class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, string stringResult, int value)
            : base(status, stringResult)
        {
            Value = value;
        }

        public int Value { get; }
    }

    public sealed partial class Keyword
    {
        internal Keyword(string globalName, string localName, string displayName)
        {
            GlobalName = globalName;
            LocalName = localName;
            DisplayName = displayName;
        }

        public string GlobalName { get; }

        public string LocalName { get; }

        public string DisplayName { get; }
    }

    public sealed partial class KeywordCollection
    {
        private readonly List<Keyword> keywords = new List<Keyword>();

        /// <summary>The global name of the keyword an empty answer gives; null for none.</summary>
        public string? Default { get; set; }

        internal int Count => keywords.Count;

        public void Add(string globalName) => Add(globalName, globalName, globalName);

        public void Add(string globalName, string localName, string displayName) => keywords.Add(new Keyword(globalName, localName, displayName));

        /// <summary>"[A/B/C]", with the default as "&lt;B&gt;".</summary>
        internal string Describe() =>
            "[" + string.Join("/", keywords.Select(keyword => keyword.DisplayName)) + "]" + (Default is null ? string.Empty : " <" + Default + ">");

        /// <summary>The global name of the keyword the answer names (any of its names, or a prefix of its local name that no other shares).</summary>
        internal string? Match(string answer)
        {
            Keyword? exact = keywords.FirstOrDefault(keyword => new[] { keyword.GlobalName, keyword.LocalName, keyword.DisplayName }
                .Any(name => string.Equals(name, answer, StringComparison.OrdinalIgnoreCase)));
            Keyword[] prefixed = keywords.Where(keyword => keyword.LocalName.StartsWith(answer, StringComparison.OrdinalIgnoreCase)).ToArray();
            return exact?.GlobalName ?? (answer.Length > 0 && prefixed.Length == 1 ? prefixed[0].GlobalName : null);
        }
    }

    public abstract partial class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }

        public bool AllowNone { get; set; }

        public bool AppendKeywordsToMessage { get; set; }

        public KeywordCollection Keywords { get; } = new KeywordCollection();

        /// <summary>The message as printed: with the keywords put before its closing colon when they are to be appended.</summary>
        internal string Text()
        {
            if (!AppendKeywordsToMessage || Keywords.Count == 0)
                return Message;
            string head = Message.TrimEnd(' ', ':');
            return head + " " + Keywords.Describe() + Message.Substring(head.Length);
        }
    }

    public sealed partial class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message)
            : base(message)
        {
        }
    }

    public sealed partial class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message)
            : base(message)
        {
        }
    }

    public sealed partial class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message)
            : base(message)
        {
        }

        public bool AllowSpaces { get; set; }
    }

    public sealed partial class PromptEntityOptions : PromptOptions
    {
        private readonly List<(Type Type, bool ExactMatch)> allowed = new List<(Type, bool)>();
        private string rejectMessage = "\n*Invalid selection*";

        public PromptEntityOptions(string message)
            : base(message)
        {
        }

        public void SetRejectMessage(string message) => rejectMessage = message;

        /// <summary>
        /// AutoCAD throws here unless SetRejectMessage was called first; this stub has no such
        /// check and falls back to its own default reject message.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => allowed.Add((type, exactMatch));

        /// <summary>Null when the object may be picked, else the message that rejects it.</summary>
        internal string? Reject(DBObject picked) =>
            allowed.Count == 0 || allowed.Any(entry => entry.ExactMatch ? picked.GetType() == entry.Type : entry.Type.IsInstanceOfType(picked))
                ? null
                : rejectMessage;
    }

    public sealed partial class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message)
            : base(message)
        {
        }

        public double DefaultValue { get; set; }

        public bool UseDefaultValue { get; set; }

        public bool AllowZero { get; set; } = true;

        public bool AllowNegative { get; set; } = true;
    }

    public sealed partial class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message)
            : base(message)
        {
        }

        public int DefaultValue { get; set; }

        public bool UseDefaultValue { get; set; }

        public bool AllowZero { get; set; } = true;

        public bool AllowNegative { get; set; } = true;
    }
}
