using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelbeRa
{
    public static class Ui
    {
        public static Icon AppIcon() { try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { return null; } }

        /// <summary>
        /// Runs the work; any exception, now or after an await, goes to the handler as its text.
        /// </summary>
        public static async void Run(Func<Task> work, Action<string> error)
        {
            try { await work(); }
            catch (Exception ex) { error(ex.GetBaseException().Message); }
        }

        public static Button Button(string text) { return new Button { Text = text, Height = 30, AutoSize = true, UseVisualStyleBackColor = true }; }

        /// <summary>
        /// Runs the action on the control's UI thread; dropped once the control is gone.
        /// </summary>
        public static void Post(Control control, Action action)
        {
            try { if (!control.IsDisposed && control.IsHandleCreated) control.BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }
    }
}
