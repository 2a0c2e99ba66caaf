using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ModelBuilder;

namespace Tests
{
    /// <summary>
    /// Starts the main form as Program does, reaches its private members, and answers the modal
    /// windows (message boxes, the code editor) that its handlers open.
    /// </summary>
    public static class App
    {
        public static MainForm Start()
        {
            // The model template is read from the working folder, as the start command runs there.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Each form listens to the static progress events; only the newest one is wanted.
            ModelBuilder.Utils.NIPALSUtils.ProgressChanged = null;
            ModelBuilder.Utils.SearchSpectra.ProgressChanged = null;
            Program.MainForm = new MainForm();
            Program.MainForm.Show();
            Program.MainForm.LoadBlankModel();
            return Program.MainForm;
        }

        public static object Call(object aTarget, string aMethod, params object[] aArguments)
        {
            MethodInfo method = aTarget.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == aMethod && m.GetParameters().Length == aArguments.Length);
            try
            {
                return method.Invoke(aTarget, aArguments);
            }
            catch (TargetInvocationException ex)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        public static T Get<T>(object aTarget, string aField)
        {
            return (T)aTarget.GetType().GetField(aField, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(aTarget);
        }

        public static void Set(object aTarget, string aField, object aValue)
        {
            aTarget.GetType().GetField(aField, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(aTarget, aValue);
        }

        /// <summary>
        /// Runs aAction while a timer closes every modal window it opens: each message box is
        /// answered with the next of aAnswers (OK once they run out) and its text is returned;
        /// aEditor gets the code editor before it is saved.
        /// </summary>
        public static List<string> Answering(Action aAction, DialogResult[] aAnswers = null, Action<Dialog> aEditor = null)
        {
            List<string> messages = new List<string>();
            Queue<DialogResult> answers = new Queue<DialogResult>(aAnswers ?? new DialogResult[0]);
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form));
                        form.DialogResult = answers.Count > 0 ? answers.Dequeue() : DialogResult.OK;
                    }
                    else if (form is Dialog && form.Visible)
                    {
                        aEditor?.Invoke((Dialog)form);
                        ((Dialog)form).saveChanges = aEditor != null;
                        form.Close();
                    }
                }
            };
            timer.Start();
            try
            {
                aAction();
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
            return messages;
        }
    }
}
