/*
 * Gives the tests one shared Windows Forms thread, and helpers that run code on it, start the
 * program's main window and make throwaway images and videos. Ui starts an STA thread with a
 * message loop the first time it is needed, and posts every Run call to that thread's
 * synchronization context, so controls are created and read on the thread that owns them. Until
 * polls a condition through Run until it holds or time runs out. MainWindow builds Form1 through
 * Ui, then reads and calls its non-public members by reflection. Because every window shares one
 * thread, the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuickImage.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickImage.Tests
{
    /// <summary>
    /// One thread with a message loop for every window of the run, as Program.Main has.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Lazy's default thread-safe mode means concurrent first callers still get one thread and
        /// one context. The factory blocks until the new thread has published its context, so no
        /// caller sees the value before it is captured.
        /// </summary>
        private static readonly Lazy<SynchronizationContext> Context = new Lazy<SynchronizationContext>(() =>
        {
            SynchronizationContext context = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // Loaded on the window thread before the context is handed out, so once any Run
                // has completed, Magick.NET's native library is loaded in the process.
                MagickNativeLibrary.Load();
                // The first control on the thread installs the window synchronization context.
                _ = new Control().Handle;
                // Captured on the new thread, where Current is the context the control just
                // installed; the starting thread's own Current plays no part.
                context = SynchronizationContext.Current;
                ready.Set();
                // Runs a message loop with no main form, so the thread keeps serving posted work
                // for the whole test run rather than ending with one window.
                Application.Run();
            });
            // Windows Forms controls need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread, the message loop does not keep the test process alive after
            // the run ends.
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return context;
        });

        /// <summary>
        /// Posts the function to the window thread and completes the returned task with its result
        /// or its exception. The function starts on the window thread, and because that thread's
        /// context is current there, its awaits resume on it too. The caller may be on any thread
        /// and only awaits the returned task.
        /// </summary>
        public static Task<T> Run<T>(Func<Task<T>> function)
        {
            var taskCompletionSource = new TaskCompletionSource<T>();
            Context.Value.Post(async _ =>
            {
                // A synchronous throw from function and a faulted task it returns both end in the
                // catch, so they reach the caller as the task's exception instead of escaping the
                // posted callback.
                try
                {
                    taskCompletionSource.SetResult(await function());
                }
                catch (Exception exception)
                {
                    taskCompletionSource.SetException(exception);
                }
            }, null);
            return taskCompletionSource.Task;
        }

        /// <summary>
        /// These overloads adapt result-less tasks, plain functions and actions to the
        /// Task&lt;T&gt; form, with true as a throwaway result.
        /// </summary>
        public static Task Run(Func<Task> function) => Run(async () => { await function(); return true; });

        /// <summary>
        /// function() is called inside the posted callback, so its exception is caught there just
        /// like an asynchronous one.
        /// </summary>
        public static Task<T> Run<T>(Func<T> function) => Run(() => Task.FromResult(function()));

        public static Task Run(Action action) => Run(() => { action(); return true; });

        /// <summary>
        /// A private field of a window or other object.
        /// </summary>
        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        /// <summary>
        /// Polls the condition on the window thread until it holds.
        /// </summary>
        public static Task Until(Func<bool> condition, int seconds = 30) => Until(() => Run(condition), seconds);

        /// <summary>
        /// Checks the condition, then checks again every 100 ms until it returns true, failing the
        /// test on the first failed check made after the deadline. With seconds at 30 and a
        /// condition that never holds, about 300 checks run before the assertion fails. A condition
        /// that is true on the first check returns with no delay.
        /// </summary>
        public static async Task Until(Func<Task<bool>> condition, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!await condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the window.");
                await Task.Delay(100);
            }
        }
    }

    /// <summary>
    /// The main window as Program starts it, with access to its private members.
    /// </summary>
    public sealed class MainWindow : IDisposable
    {
        private MainWindow(Form1 form, ConcurrentQueue<string> offThreadStatus)
        {
            Form = form;
            OffThreadStatus = offThreadStatus;
        }

        public Form1 Form { get; }

        /// <summary>
        /// Status texts set from another thread than the window's; Mono's layout of the status
        /// strip breaks when two threads run it at once.
        /// </summary>
        public ConcurrentQueue<string> OffThreadStatus { get; }

        /// <summary>
        /// Builds and shows Form1 on the window thread, then waits until the image list is free and
        /// the status shows the loading-done text, so each test starts from a settled window.
        /// beforeShow lets a test change the form after construction but before Show.
        /// </summary>
        public static async Task<MainWindow> StartAsync(Action<Form1> beforeShow = null)
        {
            var offThreadStatus = new ConcurrentQueue<string>();
            var window = new MainWindow(await Ui.Run(() =>
            {
                var form = new Form1(new Mutex());
                var thread = Thread.CurrentThread;
                var status = (ToolStripStatusLabel)Field("toolStripStatusLabel1").GetValue(form);
                status.TextChanged += (sender, e) =>
                {
                    // Compares against the thread that built the form, so only updates made from
                    // other threads are queued.
                    if (Thread.CurrentThread != thread)
                    {
                        offThreadStatus.Enqueue(status.Text);
                    }
                };
                beforeShow?.Invoke(form);
                form.Show();
                return form;
            }), offThreadStatus);
            // The status check inside Until runs on the window thread.
            await window.IdleAsync();
            await Ui.Until(() => window.Status == "Done loading images.");
            return window;
        }

        public string Status => Get<ToolStripStatusLabel>("toolStripStatusLabel1").Text;

        public ListView Images => Get<ListView>("imageListView");

        public ListView TagList => Get<ListView>("tagListView");

        /// <summary>
        /// Reads or writes the field on the calling thread, with no marshalling. A name that
        /// matches no field leaves Field null, and the call then throws.
        /// </summary>
        public T Get<T>(string name) => (T)Field(name).GetValue(Form);

        public void Set(string name, object value) => Field(name).SetValue(Form, value);

        /// <summary>
        /// Searches only Form1's instance fields, public or not.
        /// </summary>
        private static FieldInfo Field(string name) => typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Calls a member of the window on its thread, awaiting it when it returns a task.
        /// </summary>
        public Task Call(string method, params object[] arguments) => Ui.Run(async () =>
        {
            // Finds the method by name among public, non-public, instance and static members and
            // invokes it on Form. A returned Task is awaited on the window thread, so the Call
            // task completes only when the handler's work has finished, and faults if that work
            // faults.
            var result = typeof(Form1).GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(Form, arguments);
            if (result is Task task)
            {
                await task;
            }
        });

        /// <summary>
        /// Waits until no operation holds the image list.
        /// </summary>
        public Task IdleAsync() => Ui.Until(() => Get<SemaphoreSlim>("_imageListViewLock").CurrentCount == 1);

        /// <summary>
        /// Leaves exactly the named items selected: each item whose Name is in files, by exact
        /// string equality, is selected, and every other item is deselected.
        /// </summary>
        public Task Select(params string[] files) => Ui.Run(() =>
        {
            foreach (ListViewItem item in Images.Items)
            {
                item.Selected = Array.IndexOf(files, item.Name) >= 0;
            }
        });

        /// <summary>
        /// Blocks the calling thread on Result, so it must be called off the window thread; called
        /// on it, the posted lookup would wait behind the blocked thread forever.
        /// </summary>
        public ListViewItem Item(string file) => Ui.Run(() => Images.Items[file]).Result;

        /// <summary>
        /// Closes the form on the window thread and blocks until that is done; the window thread
        /// itself stays up for later tests.
        /// </summary>
        public void Dispose()
        {
            Ui.Run(() => Form.Close()).Wait();
        }
    }

    /// <summary>
    /// Small images, made per test in a folder of its own.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            // A new GUID in its 32-digit "N" form keeps each test's folder apart in the temp
            // directory.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "quickimage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        /// <summary>
        /// Draws a 64x48 gradient from color to black or, when text is given, black text on a
        /// 320x96 white image. It saves the result in format (PNG by default) whatever the file
        /// name's extension says. The name may include subfolders, which are created first.
        /// </summary>
        public string Image(string name, Color color, ImageFormat format = null, string text = null)
        {
            var file = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            using var bitmap = new Bitmap(text == null ? 64 : 320, text == null ? 48 : 96);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                if (text == null)
                {
                    using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 64, 48), color, Color.Black, 45f);
                    graphics.FillRectangle(brush, 0, 0, 64, 48);
                }
                else
                {
                    using var font = new Font(FontFamily.GenericSansSerif, 40f, FontStyle.Bold, GraphicsUnit.Pixel);
                    graphics.DrawString(text, font, Brushes.Black, 10, 20);
                }
            }
            bitmap.Save(file, format ?? ImageFormat.Png);
            return file;
        }

        /// <summary>
        /// A one-second MP4 of the picture, made with ffmpeg.
        /// </summary>
        public string Video(string name, string picture)
        {
            var file = System.IO.Path.Combine(Path, name);
            // Loops the still picture for one second, encoded as yuv420p, and overwrites any
            // existing file (-y). ffmpeg must be on the PATH, and a non-zero exit fails the test.
            using var ffmpeg = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ffmpeg", $"-nostdin -loglevel error -y -loop 1 -i \"{picture}\" -t 1 -pix_fmt yuv420p \"{file}\"")
            {
                UseShellExecute = false
            });
            ffmpeg.WaitForExit();
            Assert.Equal(0, ffmpeg.ExitCode);
            return file;
        }

        /// <summary>
        /// Writes IPTC keywords into the file, once the window thread has loaded Magick.NET.
        /// </summary>
        public static string WriteKeywords(string file, params string[] keywords)
        {
            // An empty Run forces the window thread to start, which loads the Magick.NET native
            // library before MagickImage is used here.
            Ui.Run(() => { }).Wait();
            using var image = new ImageMagick.MagickImage(file);
            var profile = new ImageMagick.IptcProfile();
            foreach (var keyword in keywords)
            {
                profile.SetValue(ImageMagick.IptcTag.Keyword, keyword);
            }
            // The profile holding the keywords is attached, then the image is written back over
            // the same file.
            image.SetProfile(profile);
            image.Write(file);
            return file;
        }

        public void Dispose()
        {
            try
            {
                // Removes the folder and everything in it. An IOException, such as one from a file
                // still open, is swallowed so that case does not fail the test.
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
