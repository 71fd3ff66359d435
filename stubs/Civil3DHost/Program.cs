// Stand-in for the AutoCAD application, the console program that plays AutoCAD for LanraLor's runs.
// Opens the drawing named by the first argument and reads script lines from standard input:
// NETLOAD <path> loads a plug-in, SAVEAS <path> writes the drawing, any other word runs that command;
// end of input quits (QuitWillStart, then Terminate of every loaded plug-in).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Civil3DHost
{
    internal static class Program
    {
        private static readonly Dictionary<string, Action> Commands = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<IExtensionApplication> Applications = new List<IExtensionApplication>();

        private static int Main(string[] args)
        {
            Editor.Input = Console.In;
            Editor.Output = Console.Out;
            // Plug-ins loaded from other folders bind to the assemblies already loaded (as AutoCAD's do).
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly => assembly.GetName().Name == new AssemblyName(e.Name).Name);
            Document document = Application.DocumentManager.Open(args.Length > 0 ? args[0] : null);
            while (true)
            {
                Application.RaiseIdle();
                string? line = document.TryTakeSentString(out string sent) ? sent : Editor.Input.ReadLine();
                if (line is null)
                {
                    break;
                }

                string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                document.Editor.WriteMessage("\nCommand: " + line.Trim());
                string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
                try
                {
                    if (string.Equals(words[0], "NETLOAD", StringComparison.OrdinalIgnoreCase))
                    {
                        NetLoad(argument);
                    }
                    else if (string.Equals(words[0], "SAVEAS", StringComparison.OrdinalIgnoreCase))
                    {
                        document.Database.SaveDrawing(argument);
                    }
                    else if (Commands.TryGetValue(words[0], out Action? command))
                    {
                        document.RunCommand(words[0].ToUpperInvariant(), command);
                    }
                    else
                    {
                        document.Editor.WriteMessage("\nUnknown command \"" + words[0].ToUpperInvariant() + "\".");
                    }
                }
                catch (System.Exception exception)
                {
                    document.Editor.WriteMessage("\n" + (exception.InnerException ?? exception).ToString());
                }
            }

            Application.RaiseQuitWillStart();
            for (int index = Applications.Count - 1; index >= 0; index--)
            {
                Applications[index].Terminate();
            }

            document.Editor.WriteMessage("\n");
            return 0;
        }

        /// <summary>Loads the assembly, initializes its extension applications and registers its commands.</summary>
        private static void NetLoad(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path.Trim('"'));
            Type?[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                types = exception.Types;
            }

            foreach (Type type in types.Where(type => type is not null && Loads(type) && type.IsClass && !type.IsAbstract))
            {
                if (typeof(IExtensionApplication).IsAssignableFrom(type))
                {
                    var application = (IExtensionApplication)Activator.CreateInstance(type);
                    Applications.Add(application);
                    application.Initialize();
                }

                object? instance = null;
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                {
                    foreach (CommandMethodAttribute attribute in method.GetCustomAttributes<CommandMethodAttribute>())
                    {
                        MethodInfo target = method;
                        Commands[attribute.GlobalName] = () => target.Invoke(
                            target.IsStatic ? null : instance ??= Activator.CreateInstance(type),
                            null);
                    }
                }
            }
        }

        /// <summary>False for a type whose fields need an assembly Mono lacks; AutoCAD would load it, the stand-in skips it.</summary>
        private static bool Loads(Type type)
        {
            try
            {
                return typeof(object).IsAssignableFrom(type);
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }
    }
}
