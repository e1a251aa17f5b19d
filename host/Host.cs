// The example host: it plays the web page that creates a class by its ProgId, as <object> or new ActiveXObject(...) does,
// shows it in a window when it is a control, prints each OnMouseClick raise, and runs one script call a line from
// standard input ("Method arg ..."), printing the method's name and what it returned.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Host
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // With no argument the host looks for the ProgId EformActiveX.Main.
            string progId = args.Length > 0 ? args[0] : "EformActiveX.Main";
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Every DLL beside the host's executable is loaded, and the first exported type whose
            // ProgIdAttribute value equals the ProgId wins.
            Type type = Directory.GetFiles(folder, "*.dll")
                .SelectMany(file => Assembly.LoadFrom(file).GetExportedTypes())
                .FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
            if (type == null)
            {
                Console.WriteLine("No class has the ProgId " + progId);
                // Exit ends the process, so what follows runs only with a type.
                Environment.Exit(1);
            }
            object instance = Activator.CreateInstance(type);

            EventInfo onMouseClick = type.GetEvent("OnMouseClick");
            if (onMouseClick != null)
            {
                // The handler binds only if the event's delegate takes one string and returns
                // void, as PrintMouseClick does.
                onMouseClick.AddEventHandler(instance, Delegate.CreateDelegate(onMouseClick.EventHandlerType,
                    typeof(Program).GetMethod(nameof(PrintMouseClick), BindingFlags.NonPublic | BindingFlags.Static)));
            }

            Form form = new Form { Text = progId, Width = 400, Height = 300 };
            if (instance is Control control)
            {
                control.Dock = DockStyle.Fill;
                form.Controls.Add(control);
            }
            // Starting the script thread once the form is shown means the window handle exists for
            // Invoke; as a background thread it won't keep the process alive.
            form.Shown += (sender, e) => new Thread(() => RunScript(form, instance)) { IsBackground = true }.Start();
            Application.Run(form);
        }

        private static void PrintMouseClick(string data)
        {
            Console.WriteLine("OnMouseClick: " + data);
        }

        private static void RunScript(Form form, object instance)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // For "Add 2 3" the name is Add and the arguments are "2" and "3"; empty entries
                // are dropped, so no argument can hold a space.
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0)
                {
                    // Invoke runs each call on the UI thread that owns the control and waits for
                    // it, so calls finish in input order.
                    form.Invoke((Action)(() => Console.WriteLine(Call(instance, words[0], words.Skip(1).ToArray()))));
                }
            }
            form.Invoke((Action)form.Close);
        }

        private static string Call(object instance, string name, string[] args)
        {
            try
            {
                // Name and argument count alone pick the method; among overloads with the same
                // count, whichever GetMethods lists first is used.
                MethodInfo method = instance.GetType().GetMethods()
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
                if (method == null)
                {
                    return name + ": error: no public method " + name + " takes " + args.Length + " arguments";
                }
                object[] values = method.GetParameters()
                    .Select((p, i) => Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                return name + ": " + method.Invoke(instance, values);
            }
            catch (Exception e)
            {
                // Exceptions thrown inside the invoked method arrive wrapped in
                // TargetInvocationException, so its inner exception carries their message.
                return name + ": error: " + (e.InnerException ?? e).Message;
            }
        }
    }
}
