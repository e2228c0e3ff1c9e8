using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The forms share one display and one message loop: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarkAudit.Tests
{
    /// <summary>
    /// Reaches MainForm's private members by reflection and drives the modal dialogs that its
    /// handlers open, from a timer, as a user would.
    /// </summary>
    internal static class Ui
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Field<T>(object form, string name) => (T)form.GetType().GetField(name, Any).GetValue(form);

        public static object Call(object form, string name, params object[] args) =>
            typeof(MainForm).GetMethod(name, Any).Invoke(form, args);

        public static void Click(MainForm form, string handler) => Call(form, handler, null, EventArgs.Empty);

        public static DataGridView Grid(MainForm form) => Field<DataGridView>(form, "_grid");

        public static string[] Column(MainForm form, string column) =>
            Grid(form).Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[column].Value).ToArray();

        public static string[] Folders(MainForm form) => Field<ListBox>(form, "_folderList").Items.Cast<string>().ToArray();

        public static List<AuditResult> Results(MainForm form) => Field<List<AuditResult>>(form, "_results");

        /// <summary>Lists the folders and adds their files, as the add-folders job leaves them.</summary>
        public static void Load(MainForm form, params string[] folders)
        {
            foreach (var folder in folders)
            {
                Field<ListBox>(form, "_folderList").Items.Add(folder);
                foreach (var file in Directory.GetFiles(folder).OrderBy(f => f)) Call(form, "AddSingleFile", file);
            }
        }

        public static MainForm NewMainForm()
        {
            var form = new MainForm();
            form.Show();
            return form;
        }

        /// <summary>A new folder under the temp folder holding the given files (name, content).</summary>
        public static string Folder(params string[] nameThenContent)
        {
            string folder = Path.Combine(Path.GetTempPath(), "markaudit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            for (int i = 0; i < nameThenContent.Length; i += 2)
                File.WriteAllText(Path.Combine(folder, nameThenContent[i]), nameThenContent[i + 1]);
            return folder;
        }

        /// <summary>
        /// Runs the action and waits until each step has acted on the next dialog that opened
        /// (found in Application.OpenForms).
        /// </summary>
        public static void WithDialogs(Action action, params Action<Form>[] steps)
        {
            var seen = Application.OpenForms.Cast<Form>().ToList();
            int next = 0;
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !seen.Contains(f));
                    if (dialog == null || next == steps.Length) return;
                    seen.Add(dialog);
                    steps[next++](dialog);
                };
                timer.Start();
                action();
                var deadline = DateTime.Now.AddSeconds(30);
                while (next < steps.Length && DateTime.Now < deadline) Application.DoEvents();
            }
            Assert.Equal(steps.Length, next);
        }

        public static void Press(Control dialog, string buttonText) =>
            Find<Button>(dialog, buttonText).PerformClick();

        public static T Find<T>(Control root, string textStart) where T : Control =>
            root.Controls.OfType<T>().FirstOrDefault(c => c.Text.StartsWith(textStart))
            ?? root.Controls.Cast<Control>().Select(c => Find<T>(c, textStart)).FirstOrDefault(c => c != null);

        /// <summary>A step that closes a message box (OK) and keeps its kind for the test.</summary>
        public static Action<Form> MessageBox(DialogResult answer = DialogResult.OK) => d =>
        {
            Assert.Equal("MessageBoxForm", d.GetType().Name);
            d.DialogResult = answer;
        };

        /// <summary>A step for Mono's file dialog: types the files' full paths and confirms.</summary>
        public static Action<Form> PickFiles(params string[] paths) => d =>
        {
            d.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown)
                .Text = paths.Length == 1 ? paths[0] : string.Join(" ", paths.Select(p => "\"" + p + "\""));
            d.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
        };
    }
}
