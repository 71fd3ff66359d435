// Stand-in for the Editor's command-line prompts (Autodesk.AutoCAD.EditorInput.Editor): written from LanraLor's callers only.
// Each prompt prints its message to Output and takes the next line of Input: a point "x,y[,z]", a number, text, a keyword (any of
// its names, or a prefix of its local name), or an entity by its handle (hexadecimal). An empty line is Enter: the default value
// or keyword when there is one, else None (an empty string at a text prompt). End of input or "^C" is Esc (Cancel). An answer the
// prompt cannot take is refused with a message and the prompt asked again, as AutoCAD does. At a keyword prompt a keyword answers
// OK with its global name in StringResult; at a point, entity or number prompt it answers Keyword.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        /// <summary>The user coordinate system: the stand-in's UCS is the world.</summary>
        public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string? line = ReadAnswer(options);
                if (line is null || line.Length == 0)
                    return new PromptPointResult(line is null ? PromptStatus.Cancel : PromptStatus.None, string.Empty, default);
                if (options.Keywords.Match(line) is string keyword)
                    return new PromptPointResult(PromptStatus.Keyword, keyword, default);
                double[] xyz = Numbers(line);
                if (xyz.Length == 2 || xyz.Length == 3)
                    return new PromptPointResult(PromptStatus.OK, string.Empty, new Point3d(xyz[0], xyz[1], xyz.Length == 3 ? xyz[2] : 0));
                WriteMessage("\nInvalid point.");
            }
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string? line = ReadAnswer(options);
                if (line is null || line.Length == 0)
                    return new PromptEntityResult(line is null ? PromptStatus.Cancel : PromptStatus.None, string.Empty, ObjectId.Null);
                if (options.Keywords.Match(line) is string keyword)
                    return new PromptEntityResult(PromptStatus.Keyword, keyword, ObjectId.Null);
                ObjectId id = long.TryParse(line, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle)
                    ? Document.Database.GetObjectId(false, new Handle(handle), 0)
                    : ObjectId.Null;
                if (id.IsNull || id.IsErased || id.Target is not Entity picked)
                    WriteMessage("\nNothing selected.");
                else if (options.Reject(picked) is string rejected)
                    WriteMessage(rejected);
                else
                    return new PromptEntityResult(PromptStatus.OK, string.Empty, id);
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            (PromptStatus status, string keyword, double value) = GetNumber(options, options.UseDefaultValue, options.DefaultValue, options.AllowZero, options.AllowNegative, false);
            return new PromptDoubleResult(status, keyword, value);
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            (PromptStatus status, string keyword, double value) = GetNumber(options, options.UseDefaultValue, options.DefaultValue, options.AllowZero, options.AllowNegative, true);
            return new PromptIntegerResult(status, keyword, (int)value);
        }

        /// <summary>The line as typed; without AllowSpaces a space ends the answer, as it does in AutoCAD.</summary>
        public PromptResult GetString(PromptStringOptions options)
        {
            string? line = ReadAnswer(options);
            return line is null
                ? new PromptResult(PromptStatus.Cancel, string.Empty)
                : new PromptResult(PromptStatus.OK, options.AllowSpaces ? line : line.Split(' ')[0]);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string? line = ReadAnswer(options);
                if (line is null)
                    return new PromptResult(PromptStatus.Cancel, string.Empty);
                if (line.Length == 0)
                {
                    return options.Keywords.Default is string preset
                        ? new PromptResult(PromptStatus.OK, preset)
                        : new PromptResult(PromptStatus.None, string.Empty);
                }
                if (options.Keywords.Match(line) is string keyword)
                    return new PromptResult(PromptStatus.OK, keyword);
                WriteMessage("\nInvalid option keyword.");
            }
        }

        /// <summary>Redraws the screen; the stand-in draws nothing.</summary>
        public void UpdateScreen()
        {
        }

        /// <summary>Screen position of a world point in a viewport: the stand-in's view shows plan at one pixel per unit.</summary>
        public System.Windows.Point PointToScreen(Point3d pt, int viewportNumber) => new System.Windows.Point(pt.X, -pt.Y);

        /// <summary>Prints the prompt and takes the next line; null for end of input or ^C.</summary>
        private static string? ReadAnswer(PromptOptions options)
        {
            Output.Write(options.Text());
            string? line = Input.ReadLine();
            Output.WriteLine(line ?? "^C");
            Output.Flush();
            return line == "^C" ? null : line?.Trim();
        }

        /// <summary>A number (a whole one when integer), a keyword, the default on Enter (else None), or Cancel.</summary>
        private (PromptStatus Status, string Keyword, double Value) GetNumber(PromptOptions options, bool useDefault, double defaultValue, bool allowZero, bool allowNegative, bool integer)
        {
            while (true)
            {
                string? line = ReadAnswer(options);
                if (line is null)
                    return (PromptStatus.Cancel, string.Empty, 0);
                if (line.Length == 0)
                    return useDefault ? (PromptStatus.OK, string.Empty, defaultValue) : (PromptStatus.None, string.Empty, 0);
                if (options.Keywords.Match(line) is string keyword)
                    return (PromptStatus.Keyword, keyword, 0);
                bool parsed = integer
                    ? int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                    : double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                double value = parsed ? double.Parse(line, NumberStyles.Float, CultureInfo.InvariantCulture) : 0;
                if (!parsed)
                    WriteMessage(integer ? "\nRequires an integer value." : "\nRequires numeric value.");
                else if (value == 0 && !allowZero)
                    WriteMessage("\nValue must be nonzero.");
                else if (value < 0 && !allowNegative)
                    WriteMessage("\nValue must be positive.");
                else
                    return (PromptStatus.OK, string.Empty, value);
            }
        }

        private static double[] Numbers(string line)
        {
            string[] parts = line.Split(',');
            double[] values = parts.Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : double.NaN).ToArray();
            return values.Any(double.IsNaN) ? Array.Empty<double>() : values;
        }
    }
}
