using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AirRadioDemo.Tests
{
    /// <summary>
    /// Answers the dialogs a handler opens, in order, from a timer that ticks inside their modal
    /// loops. Each answer acts on the newest open dialog or message box once it is not the one
    /// answered last; a dialog left unanswered for 5 s, or still open 30 s after its answer, is
    /// cancelled so a test cannot hang.
    /// </summary>
    internal sealed class DialogAnswers : IDisposable
    {
        public readonly Queue<Action<Form>> Pending = new Queue<Action<Form>>();
        private readonly Timer timer = new Timer { Interval = 100 };
        private Form lastAnswered, watched;
        private int idleTicks;

        public DialogAnswers()
        {
            timer.Tick += Tick;
            timer.Start();
        }

        public void Dispose() { timer.Dispose(); }

        public void Answer(params Action<Form>[] steps) { foreach (Action<Form> step in steps) Pending.Enqueue(step); }

        private void Tick(object sender, EventArgs e)
        {
            Form top = Application.OpenForms.Cast<Form>().LastOrDefault(open => !(open is MainForm) && (open.Modal || open.GetType().Name == "MessageBoxForm") && open.Visible && !open.IsDisposed);
            if (top != watched) { watched = top; idleTicks = 0; }
            if (top == null) return;
            if (top == lastAnswered || Pending.Count == 0)
            {
                if (++idleTicks > (top == lastAnswered ? 300 : 50)) top.DialogResult = DialogResult.Cancel;
                return;
            }
            idleTicks = 0;
            lastAnswered = top;
            Action<Form> answer = Pending.Dequeue();
            // A message box is answered here; a dialog whose buttons may open another, from its own queue.
            if (top.GetType().Name == "MessageBoxForm") answer(top);
            else top.BeginInvoke((MethodInvoker)delegate { answer(top); });
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in All(child)) yield return nested;
            }
        }

        /// <summary>Presses the first button whose caption, line breaks read as spaces, starts with the text.</summary>
        public static Action<Form> Press(string caption)
        {
            return dialog => All(dialog).OfType<Button>().First(button => button.Text.Replace("\r", "").Replace("\n", " ").StartsWith(caption, StringComparison.OrdinalIgnoreCase)).PerformClick();
        }

        /// <summary>Picks the value in a choice dialog's list and saves.</summary>
        public static Action<Form> Choose(string value)
        {
            return dialog => { All(dialog).OfType<ListBox>().First().SelectedItem = value; Press("SAVE")(dialog); };
        }
    }
}
