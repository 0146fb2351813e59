/*
 * Stand-in for the Windows Installer API (Microsoft.Deployment.WindowsInstaller), which only
 * Windows provides. It holds the members the installer parts call; Session keeps its properties
 * in memory and prints each message to standard output. Main is a small host that plays the part
 * of Windows Installer: it loads a custom action by name and passes PROPERTY=VALUE pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult { Success, UserExit, Failure, Suspend, SkipRemainingActions, NotExecuted }

    public enum InstallMessage { ActionData = 0x09000000, Progress = 0x0A000000 }

    public enum InstallUIOptions { Silent = 2 }

    public enum TransactionAttributes { None = 0, JoinExistingEmbeddedUI = 2 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public sealed class Record
    {
        private readonly string[] fields;

        public Record(int fieldCount)
        {
            fields = new string[fieldCount + 1];
        }

        public string this[int field]
        {
            get { return fields[field]; }
            set { fields[field] = value; }
        }

        public override string ToString()
        {
            return string.Join(" ", fields.Skip(1));
        }
    }

    public sealed class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public string this[string property]
        {
            get { return properties.TryGetValue(property, out var value) ? value : string.Empty; }
            set { properties[property] = value; }
        }

        public void Message(InstallMessage messageType, Record record)
        {
            Console.WriteLine($"{messageType}: {record}");
        }
    }

    public sealed class Transaction
    {
        private Transaction(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }

        public static Transaction FromHandle(IntPtr handle, bool ownsHandle)
        {
            return new Transaction(handle);
        }

        public void Join(TransactionAttributes attributes)
        {
            Console.WriteLine($"Joined transaction {Handle} ({attributes})");
        }

        public void Commit()
        {
            Console.WriteLine($"Committed transaction {Handle}");
        }

        public void Close()
        {
        }
    }

    public static class Installer
    {
        public static void SetInternalUI(InstallUIOptions options, ref IntPtr window)
        {
        }

        /// <summary>
        /// Host: ASSEMBLY ACTION [PROPERTY=VALUE ...]; prints the action's result.
        /// </summary>
        public static int Main(string[] args)
        {
            var action = Assembly.LoadFrom(args[0]).GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Single(method => method.Name == args[1] && method.IsDefined(typeof(CustomActionAttribute)));
            var session = new Session();
            foreach (var pair in args.Skip(2).Select(arg => arg.Split(new[] { '=' }, 2)))
            {
                session[pair[0]] = pair[1];
            }

            var result = (ActionResult)action.Invoke(null, new object[] { session });
            Console.WriteLine($"{args[1]}: {result}");
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
