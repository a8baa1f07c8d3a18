using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>Drives the plug-ins' modal dialogs from a timer on the thread that shows them.</summary>
    static class Dialogs
    {
        /// <summary>
        /// Calls act with the shown form whose class has the given name until act answers true.
        /// </summary>
        public static Timer When(string className, Func<Form, bool> act)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == className && f.Visible);
                if (form != null && act(form))
                {
                    timer.Stop();
                }
            };
            timer.Start();
            return timer;
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void Click(Form form, string button)
        {
            Field<Button>(form, button).PerformClick();
        }
    }
}
