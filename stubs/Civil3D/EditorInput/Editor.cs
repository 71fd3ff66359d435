// Stand-in for AutoCAD's command-line editor (Autodesk.AutoCAD.EditorInput.Editor): written from LanraLor's callers only.
// The host program (or a test) sets Input to the script lines that answer the prompts, and reads what the editor is given from Output.
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        internal Editor(Document document)
        {
            Document = document;
        }

        public Document Document { get; }

        /// <summary>The lines that answer prompts; end of input answers as Esc.</summary>
        public static TextReader Input { get; set; } = TextReader.Null;

        /// <summary>Where messages and prompts are printed.</summary>
        public static TextWriter Output { get; set; } = TextWriter.Null;

        /// <summary>Prints to the command line; with parameters the message is a composite format.</summary>
        public void WriteMessage(string message, params object[] parameter)
        {
            Output.Write(parameter is null || parameter.Length == 0 ? message : string.Format(message, parameter));
            Output.Flush();
        }
    }
}
