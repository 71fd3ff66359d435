// Stand-in for the Editor's selection, regen and save-file prompts (Autodesk.AutoCAD.EditorInput): written from LanraLor's callers only.
// A selection is answered by a line of handles (hexadecimal, separated by spaces or commas): objects the drawing lacks, or that the
// filter's DXF names leave out, are not selected; a line selecting nothing answers Error. A file name is answered by its path. An empty
// line at the file prompt, end of input or ^C answers Cancel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter? filter)
        {
            string? line = ReadEtrossAnswer(options.MessageForAdding ?? "\nSelect objects: ");
            if (line is null)
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            string[] names = filter?.Values.Where(value => value.TypeCode == (short)DxfCode.Start).Select(value => (string)value.Value).ToArray()
                ?? Array.Empty<string>();
            var ids = new List<ObjectId>();
            foreach (string text in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ObjectId id = long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle)
                    ? Document.Database.GetObjectId(false, new Handle(handle), 0)
                    : ObjectId.Null;
                if (!id.IsValid || id.IsErased || (!options.AllowDuplicates && ids.Contains(id)))
                    continue;
                if (names.Length == 0 || names.Any(name => string.Equals(name, id.Target!.DxfName, StringComparison.OrdinalIgnoreCase)))
                    ids.Add(id);
            }

            return ids.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids.ToArray()));
        }

        public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions options)
        {
            string? line = ReadEtrossAnswer(options.Message + ": ");
            return string.IsNullOrEmpty(line)
                ? new PromptFileNameResult(PromptStatus.Cancel, string.Empty)
                : new PromptFileNameResult(PromptStatus.OK, line!);
        }

        /// <summary>Redraws the drawing from its database; the stand-in draws nothing.</summary>
        public void Regen()
        {
        }

        /// <summary>Prints the prompt and takes the next line; null for end of input or ^C.</summary>
        private static string? ReadEtrossAnswer(string message)
        {
            Output.Write(message);
            string? line = Input.ReadLine();
            Output.WriteLine(line ?? "^C");
            Output.Flush();
            return line == "^C" ? null : line?.Trim();
        }
    }

    public sealed partial class PromptSelectionOptions
    {
        public string? MessageForAdding { get; set; }

        public bool AllowDuplicates { get; set; }

        public bool RejectObjectsFromNonCurrentSpace { get; set; }
    }

    public sealed partial class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value)
        {
            Values = value;
        }

        internal TypedValue[] Values { get; }
    }

    public sealed partial class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet? value)
        {
            Status = status;
            Value = value!;
        }

        public PromptStatus Status { get; }

        public SelectionSet Value { get; }
    }

    public sealed partial class SelectionSet
    {
        private readonly ObjectId[] ids;

        internal SelectionSet(ObjectId[] ids)
        {
            this.ids = ids;
        }

        public int Count => ids.Length;

        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    public sealed partial class PromptSaveFileOptions
    {
        public PromptSaveFileOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public string? DialogCaption { get; set; }

        public string? Filter { get; set; }

        public string? InitialFileName { get; set; }
    }

    public sealed partial class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string stringResult)
            : base(status, stringResult)
        {
        }
    }
}
