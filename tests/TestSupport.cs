using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MibeTec.App.Win;
using MibeTec.App.Win.Classes;
using MibeTec.App.Win.Classes.Image;
using MibeTec.App.Win.Shared;
using Xunit;
using Image = MibeTec.App.Win.Shared.Processed.Image;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh app folder and picture folder for each test, with config.json pointing at the pictures.
    /// </summary>
    public abstract class AppTest : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "mibetec-" + Guid.NewGuid().ToString("N"));
        protected readonly string Pictures;

        protected AppTest()
        {
            Pictures = Directory.CreateDirectory(Path.Combine(Root, "pics")).FullName;
            Globals.AppBasePath = Path.Combine(Root, "app");
            Globals.ExifToolPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "exiftool.exe");
            Queue.ClearImageQueue();
            Settings.SetSetting(ConfigItems.Path, Pictures);
        }

        protected string MakeImage(string name, int width = 64, int height = 48, params string[] keywords)
        {
            var file = Path.Combine(Pictures, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var bitmap = new Bitmap(width, height))
            {
                bitmap.Save(file, ImageFormat.Jpeg);
            }
            if (keywords.Length > 0)
            {
                Processing.SaveKeywordsToFileAsync(Globals.ExifToolPath, new Image(file, keywords.ToList())).Wait();
            }
            return file;
        }

        protected static List<string> KeywordsOf(string file) =>
            Processing.ReadKeywordsFromFileAsync(Globals.ExifToolPath, new Image(file, null)).Result.Keywords;

        protected static void WaitForKeywords(string file, params string[] keywords) =>
            FormRunner.WaitForValue(() => KeywordsOf(file).SequenceEqual(keywords) ? "" : null,
                "keywords " + string.Join(", ", keywords) + " in " + Path.GetFileName(file));

        public virtual void Dispose()
        {
            Queue.ClearImageQueue();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Runs FrmMain in a message loop, as Program does, and lets a test act on it from outside. All
    /// windows run on one thread: Mono's WinForms posts every await's continuation to the first UI thread.
    /// </summary>
    public sealed class FormRunner : IDisposable
    {
        private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        static FormRunner()
        {
            var thread = new Thread(() =>
            {
                foreach (var work in UiWork.GetConsumingEnumerable())
                {
                    work();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>Runs code that makes controls on the UI thread (the first thread to make one becomes it).</summary>
        public static T OnUiThread<T>(Func<T> work)
        {
            var result = default(T);
            using (var done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    result = work();
                    done.Set();
                });
                done.Wait();
            }
            return result;
        }

        public FrmMain Form { get; private set; }
        private readonly ManualResetEventSlim _shown = new ManualResetEventSlim();
        private readonly ManualResetEventSlim _ended = new ManualResetEventSlim();

        public FormRunner()
        {
            UiWork.Add(() =>
            {
                Form = new FrmMain();
                Form.Shown += (s, e) => _shown.Set();
                Application.Run(Form);
                Application.DoEvents(); // takes the quit message that FrmMain's Application.Exit left
                _ended.Set();
            });
            Assert.True(_shown.Wait(TimeSpan.FromSeconds(60)), "the window did not open");
        }

        public T Ui<T>(Func<T> func)
        {
            if (!Form.InvokeRequired)
            {
                return func();
            }
            var call = Task.Run(() => (T)Form.Invoke(func));
            Assert.True(call.Wait(TimeSpan.FromSeconds(60)), "the window does not answer");
            return call.Result;
        }

        public void Ui(Action action) => Ui(() =>
        {
            action();
            return 0;
        });

        /// <summary>Starts an action on the window's thread without waiting (it may open a message box).</summary>
        public void Post(Action action) => Form.BeginInvoke(action);

        public T Get<T>(string field) => Ui(() =>
            (T)typeof(FrmMain).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form));

        /// <summary>Raises one of the window's handlers, as its control would.</summary>
        public void Raise(string handler, object sender, EventArgs e) => Post(() =>
            typeof(FrmMain).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                .Single(m => m.Name == handler && m.GetParameters().First().ParameterType == typeof(object))
                .Invoke(Form, new[] { sender, e }));

        public TreeNode Node(string text) => Ui(() => All(Get<TreeView>("treImages").Nodes).FirstOrDefault(n => n.Text == text));

        private static IEnumerable<TreeNode> All(TreeNodeCollection nodes) =>
            nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));

        public void WaitFor(Func<bool> condition, string what)
        {
            var until = DateTime.Now.AddSeconds(60);
            while (!Ui(condition))
            {
                if (DateTime.Now >= until)
                {
                    // The tree is read on the window's thread, which may be rebuilding it.
                    Assert.Fail("timed out waiting for " + what + "; the tree: " +
                        Ui(() => string.Join(", ", All(Get<TreeView>("treImages").Nodes).Select(n => n.Text))) + "; ExifTool: " + Globals.ExifToolPath);
                }
                Thread.Sleep(100);
            }
        }

        public static T WaitForValue<T>(Func<T> get, string what) where T : class
        {
            var until = DateTime.Now.AddSeconds(60);
            T value;
            while ((value = get()) == null)
            {
                Assert.True(DateTime.Now < until, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
            return value;
        }

        public Form OpenDialog(Func<Form, bool> match) => WaitForValue(() =>
            Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && match(f))), "a dialog");

        /// <summary>Waits for a message box, answers it and returns its text.</summary>
        public string AnswerMessageBox(DialogResult answer)
        {
            var box = OpenDialog(f => f.GetType().Name == "MessageBoxForm");
            using (var hidden = new ManualResetEventSlim())
            {
                var text = Ui(() =>
                {
                    // Told on the window's thread, which the box's answer may close.
                    box.VisibleChanged += (s, e) =>
                    {
                        if (!box.Visible)
                        {
                            hidden.Set();
                        }
                    };
                    box.DialogResult = answer;
                    return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                });
                // Closing the window while the box's own loop still runs can leave that loop stuck.
                Assert.True(hidden.Wait(TimeSpan.FromSeconds(60)), "timed out waiting for the message box to close");
                return text;
            }
        }

        public void Dispose()
        {
            // A close can be lost while a dialog is open, so it is asked again until the loop ends.
            var until = DateTime.Now.AddSeconds(30);
            while (!_ended.IsSet && DateTime.Now < until)
            {
                try
                {
                    // Mono ignores a close of a disabled form, and a window can stay disabled after a dialog.
                    Post(() => Application.OpenForms.Cast<Form>().Reverse().ToList().ForEach(f =>
                    {
                        f.Enabled = true;
                        f.Close();
                    }));
                }
                catch (InvalidOperationException)
                {
                }
                _ended.Wait(1000);
            }
        }
    }
}
