/*
 * Reflection helpers that let the tests read, set and call the form's private instance members.
 * They also set application settings in memory, read the log text box and make temporary folders.
 * The assembly attribute turns off parallel test runs, which the tests need because they share
 * settings, environment variables, the current directory and external databases.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SchemaReplacement_TPP.Tests
{
    // Reaches the form's private members, as the tests drive the form's own methods.
    internal static class Private
    {
        /// <summary>
        /// Only non-public instance members are found. A public or static name makes GetField
        /// return null and the callers below throw.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;

        public static object Get(object form, string name)
        {
            FieldInfo field = form.GetType().GetField(name, Flags);
            // A field is tried first, then a property. If neither exists, GetProperty returns null
            // and the call throws NullReferenceException.
            return field != null ? field.GetValue(form) : form.GetType().GetProperty(name, Flags).GetValue(form);
        }

        public static void Set(object form, string name, object value)
        {
            form.GetType().GetField(name, Flags).SetValue(form, value);
        }

        public static object Call(object form, string name, params object[] args)
        {
            // The method is looked up by name alone, so an overloaded name throws
            // AmbiguousMatchException. Exceptions thrown by the method arrive wrapped in
            // TargetInvocationException.
            return form.GetType().GetMethod(name, Flags).Invoke(form, args);
        }

        // Sets one of the program's application settings in memory, as its .exe.config would.
        public static void Setting(string name, string value)
        {
            // The Settings class is internal, so it is found by name. Default is the one shared
            // instance, so a changed value lasts for the whole test process until it is set back.
            Type settings = typeof(SchemaReplacement).Assembly.GetType("SchemaReplacement_TPP.Properties.Settings");
            var defaults = (System.Configuration.ApplicationSettingsBase)settings.GetProperty("Default", BindingFlags.Static | BindingFlags.Public).GetValue(null);
            defaults[name] = value;
        }

        public static string Log(object form)
        {
            return ((TextBox)Get(form, "textBoxDetails")).Text;
        }

        public static string TempFolder()
        {
            // A new GUID gives every call its own empty folder.
            string folder = Path.Combine(Path.GetTempPath(), "tpp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
