/*
 * Drives the updater end to end. Each test lays out a site folder and a local folder under its own
 * temporary directory, serves the site with FtpSite, runs the program's entry point with a config
 * file pointing at it, then checks the window's texts and the files left behind. runProgram queues
 * each run onto one shared STA thread and blocks until Main returns. Meanwhile a WinForms timer
 * passes the open window to a callback, which runToEnd uses to read the result and press the
 * button. Tests run one at a time because they change the process's current directory and the
 * static Program.ourConfigData.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
    /// <summary>
    /// Each test starts the program through its entry point, as a user does, against a vsftpd site.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Captured once so that Dispose can leave myDir, which runProgram makes current, before
        /// deleting it.
        /// </summary>
        private static readonly string ourStartDir = Directory.GetCurrentDirectory();
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own uniquely named
        /// folder.
        /// </summary>
        private readonly string myDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid())).FullName;

        public void Dispose()
        {
            Directory.SetCurrentDirectory(ourStartDir);
            Directory.Delete(myDir, true);
        }

        /// <summary>
        /// Every run shares one UI thread: Mono's WinForms hands the workers' results to the first thread
        /// that ran a message loop.
        /// </summary>
        private static readonly BlockingCollection<Action> ourUiThreadWork = new BlockingCollection<Action>();

        static UpdaterTests()
        {
            // This thread is the only consumer of ourUiThreadWork, and it runs queued runs
            // strictly one after another. As a background thread it does not keep the test process
            // alive.
            Thread thread = new Thread(() =>
            {
                foreach (Action work in ourUiThreadWork.GetConsumingEnumerable())
                {
                    work();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Snapshot of myStatus, myTextBox and myDoneBtn texts, taken when the button first stops
        /// saying Cancel.
        /// </summary>
        private class Window
        {
            public string Status, Text, Button;
        }

        /// <summary>
        /// Runs Program.Main with the arguments from the test's folder; a timer in its message loop hands
        /// the window to onTick until the window closes.
        /// </summary>
        private void runProgram(Action<Form> onTick, params string[] args)
        {
            // Resets static settings left by an earlier run. The directory change lets a relative
            // folder argument resolve under myDir.
            Program.ourConfigData = new ConfigData();
            Directory.SetCurrentDirectory(myDir);
            Exception failure = null;
            // Set by the UI thread once Main has returned. failure is read only after WaitOne, so
            // the value written on the UI thread is seen.
            ManualResetEvent done = new ManualResetEvent(false);
            ourUiThreadWork.Add(() =>
            {
                // The 90 seconds count from when the UI thread starts this run, not from when it
                // was queued.
                DateTime deadline = DateTime.Now.AddSeconds(90);
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    if (DateTime.Now > deadline)
                    {
                        failure = new TimeoutException("the window did not close");
                        // Closing every form lets Main's message loop end, so the timeout is
                        // reported instead of blocking the test forever.
                        Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Close());
                        return;
                    }
                    // Ticks before the program's TopLevel form exists are skipped.
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is TopLevel);
                    if (form == null)
                    {
                        return;
                    }
                    onTick(form);
                };
                // Exceptions thrown inside message-loop handlers, onTick included, arrive here
                // instead of leaving Main, and are recorded as the failure.
                Application.ThreadException += (s, e) => failure = e.Exception;
                timer.Start();
                try
                {
                    // Reflection calls Main as the runtime would. args is wrapped because Main
                    // takes one string[] parameter, and exceptions come back wrapped in
                    // TargetInvocationException.
                    typeof(TopLevel).Assembly.EntryPoint.Invoke(null, new object[] { args });
                }
                catch (Exception e)
                {
                    failure = e;
                }
                // Stopping the timer keeps it from ticking into the next run's message loop on the
                // same thread.
                timer.Stop();
                done.Set();
            });
            done.WaitOne();
            Assert.Null(failure);
        }

        private static Control find(Form form, string name)
        {
            // Searches nested controls too; indexing throws when no control has that name.
            return form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Runs the program until its button no longer says Cancel, reads the window, and presses the button.
        /// </summary>
        private Window runToEnd(params string[] args)
        {
            Window window = null;
            runProgram(form =>
            {
                Control button = find(form, "myDoneBtn");
                // The first tick that sees the button no longer saying Cancel records the window
                // once. Pressing the button is expected to close it and end runProgram.
                if (window == null && button.Text != "Cancel")
                {
                    window = new Window { Status = find(form, "myStatus").Text, Text = find(form, "myTextBox").Text, Button = button.Text };
                    ((Button)button).PerformClick();
                }
            }, args);
            // Null means Main returned without the button ever leaving Cancel.
            Assert.NotNull(window);
            return window;
        }

        /// <summary>
        /// Creates any missing folders and optionally sets the write time. The full path is
        /// returned so it can be passed as an argument.
        /// </summary>
        private string write(string path, string text, DateTime? date = null)
        {
            string full = Path.Combine(myDir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            if (date != null)
            {
                File.SetLastWriteTime(full, date.Value);
            }
            return full;
        }

        private string config(int port, string extra = "")
        {
            // extra is placed inside the root element, next to title and site, for settings
            // particular to a test.
            return write("config.xml", "<config_file><title>Test update</title><site>127.0.0.1:" + port + "</site>" + extra + "</config_file>");
        }

        private static string fileEntry(string name, string text, DateTime date)
        {
            // Size is the character count, which equals the byte size for ASCII text, so "new"
            // gives Size="3". Date is in DateTime ticks.
            return "<File Size=\"" + text.Length + "\" Date=\"" + date.Ticks + "\">" + name + "</File>";
        }

        [Fact]
        public void UpdatesFromFileListAndStartsLocalExec()
        {
            DateTime oldDate = new DateTime(2026, 1, 1, 8, 0, 0), newDate = new DateTime(2026, 6, 1, 12, 30, 0);
            write("site/update.txt", "Version 2: faster start");
            write("site/files/changed.txt", "new");
            write("site/files/sub/inner.txt", "inner");
            write("site/files/skip.txt", "skip");
            write("site/files/newer.txt", "site");
            write("site/x", "outside");
            // The list makes changed.txt and sub/inner.txt newer than any local copy, makes
            // newer.txt older than the local copy, and names skip.txt, which the config excludes.
            // It also holds ../x, which points outside siteDir.
            write("site/FileList2.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><FileList>" + fileEntry("changed.txt", "new", newDate) + fileEntry("skip.txt", "skip", newDate) +
                fileEntry("newer.txt", "site", oldDate) + fileEntry("../x", "outside", newDate) +
                "<Directory Date=\"0\">sub" + fileEntry("inner.txt", "inner", newDate) + "</Directory></FileList>");
            string local = Path.Combine(myDir, "local");
            write("local/changed.txt", "old", oldDate);
            write("local/newer.txt", "mine", newDate);
            string mark = Path.Combine(myDir, "started.mark");
            Process.Start("chmod", "+x " + write("local/start.sh", "#!/bin/sh\necho started > " + mark + "\n")).WaitForExit();

            Window window;
            using (FtpSite site = new FtpSite(Path.Combine(myDir, "site")))
            {
                window = runToEnd(local, config(site.Port, "<siteDir>files</siteDir><localExec>start.sh</localExec><exclude>skip.txt</exclude>"));
            }

            Assert.Contains("Version 2: faster start", window.Text);
            Assert.Equal("Update installed!", window.Status);
            Assert.Equal("OK", window.Button);
            Assert.Equal("new", File.ReadAllText(Path.Combine(local, "changed.txt")));
            // The exact time shows the program applies the listed Date to the file it installs.
            Assert.Equal(newDate, File.GetLastWriteTime(Path.Combine(local, "changed.txt")));
            Assert.Equal("inner", File.ReadAllText(Path.Combine(local, "sub/inner.txt")));
            Assert.Equal(newDate, File.GetLastWriteTime(Path.Combine(local, "sub/inner.txt")));
            // A local copy newer than the listed date is left alone.
            Assert.Equal("mine", File.ReadAllText(Path.Combine(local, "newer.txt")));
            // The excluded file is fetched neither into the folder nor into its temporary download
            // folder.
            Assert.False(File.Exists(Path.Combine(local, "skip.txt")) || File.Exists(Path.Combine(local, "update_temp/skip.txt")));
            // The ../x entry must not be written into local or the folder above it.
            Assert.False(File.Exists(Path.Combine(local, "x")) || File.Exists(Path.Combine(myDir, "x")));
            // The script runs in its own process, so this waits up to about five seconds for its
            // mark file.
            for (int i = 0; i < 50 && !File.Exists(mark); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(mark), "localExec was not started");
        }

        [Fact]
        public void UpdatesFromTheSiteListingWhenNotesAndFileListAreMissing()
        {
            // The site has no update.txt and no FileList2.xml, so the program has to build its
            // list from the server's own listing.
            write("site/a.txt", "a from site");
            write("site/sub/b.txt", "b");
            write("site/sub/deep/c.txt", "c", new DateTime(2020, 3, 4, 0, 0, 0));
            write("site/skip.txt", "skip");
            // The site copy of kept.txt carries an older time than the local copy, which gets the
            // current write time, so the local one counts as newer and stays.
            write("site/kept.txt", "site copy", new DateTime(2021, 1, 1));
            string local = Path.Combine(myDir, "local");
            write("local/a.txt", "old a", new DateTime(2020, 1, 1));
            write("local/kept.txt", "local copy");

            Window window;
            using (FtpSite site = new FtpSite(Path.Combine(myDir, "site")))
            {
                //the folder given relative to the current directory
                window = runToEnd("local", config(site.Port, "<exclude>skip.txt</exclude>"));
            }

            Assert.Equal("No information about the update available.", window.Text);
            Assert.Equal("Update installed!", window.Status);
            Assert.Equal("a from site", File.ReadAllText(Path.Combine(local, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(local, "sub/b.txt")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(local, "sub/deep/c.txt")));
            Assert.Equal(new DateTime(2020, 3, 4), File.GetLastWriteTime(Path.Combine(local, "sub/deep/c.txt")));
            Assert.Equal("local copy", File.ReadAllText(Path.Combine(local, "kept.txt")));
            Assert.False(File.Exists(Path.Combine(local, "skip.txt")));
        }

        [Fact]
        public void CancelDuringDownloadClosesAndLeavesTheFolderAsItWas()
        {
            DateTime date = new DateTime(2026, 6, 1);
            // One million bytes at the 50000 bytes per second cap set below take about 20 seconds,
            // leaving time to press the button mid-download.
            string big = new string('x', 1000000);
            write("site/big.bin", big);
            write("site/update.txt", "notes");
            write("site/FileList2.xml", "<FileList>" + fileEntry("big.bin", big, date) + "</FileList>");
            string local = Path.Combine(myDir, "local");
            write("local/keep.txt", "keep");

            bool pressed = false;
            using (FtpSite site = new FtpSite(Path.Combine(myDir, "site"), 50000))
            {
                string configFile = config(site.Port);
                runProgram(form =>
                {
                    // The pressed flag makes this act only on the first tick that shows a download
                    // in progress.
                    if (!pressed && find(form, "myStatus").Text.StartsWith("Downloading new Files ("))
                    {
                        pressed = true;
                        //the width that a window shrunk to nothing gives the progress bar
                        find(form, "myProgressBar").Width = 0;
                        ((Button)find(form, "myDoneBtn")).PerformClick();
                    }
                }, local, configFile);
            }

            Assert.True(pressed);
            // Neither the partial download nor any other new file may remain.
            Assert.False(File.Exists(Path.Combine(local, "update_temp/big.bin")));
            Assert.Equal(new[] { "keep.txt" }, Directory.GetFiles(local).Select(Path.GetFileName));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(local, "keep.txt")));
        }

        [Fact]
        public void AListedFileTheSiteLacksShowsTheErrorAndKeepsTheOldCopy()
        {
            // gone.txt is listed but does not exist on the site.
            write("site/FileList2.xml", "<FileList>" + fileEntry("gone.txt", "new", new DateTime(2026, 6, 1)) + "</FileList>");
            string old = write("local/gone.txt", "old", new DateTime(2020, 1, 1));

            Window window;
            using (FtpSite site = new FtpSite(Path.Combine(myDir, "site")))
            {
                window = runToEnd(Path.Combine(myDir, "local"), config(site.Port));
            }

            Assert.Equal("Error", window.Status);
            Assert.Contains("Failed to install file: gone.txt", window.Text);
            // The failed install leaves the old local copy in place.
            Assert.Equal("old", File.ReadAllText(old));
        }

        [Fact]
        public void ASiteThatDoesNotAnswerShowsTheError()
        {
            // No server listens on a FreePort port, so the connection is refused.
            Window window = runToEnd(Path.Combine(myDir, "local"), config(FtpSite.FreePort()));

            Assert.Equal("Error", window.Status);
            Assert.Contains("update.txt", window.Text);
            // After an error the button reads Done rather than OK.
            Assert.Equal("Done", window.Button);
        }

        [Fact]
        public void UploadModeWritesTheFileListOfTheFolderGiven()
        {
            DateTime date = new DateTime(2026, 2, 3, 4, 5, 6);
            write("app/app.txt", "app", date);
            write("app/sub/lib.txt", "library", date);
            write("app/secret.txt", "secret");
            string folder = Path.Combine(myDir, "app");

            string configFile = config(1, "<exclude>secret.txt</exclude>");
            Window window;
            //another program reading the config file doesn't keep it from loading
            using (File.Open(configFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The third argument switches to upload mode, which writes a file list for the
                // given folder instead of downloading.
                window = runToEnd(folder, configFile, "upload");
            }

            Assert.Contains("FileList2.xml created!", window.Text);
            Assert.Equal("Done", window.Button);
            // The list is written inside the given folder, not in the current directory.
            Assert.False(File.Exists(Path.Combine(myDir, "FileList2.xml")));
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(folder, "FileList2.xml"));
            // Sizes 3 and 7 are the lengths of "app" and "library". secret.txt is excluded, and
            // lib.txt comes from the sub folder.
            Assert.Equal(new[] { "app.txt 3 " + date.Ticks, "lib.txt 7 " + date.Ticks },
                doc.SelectNodes("//File").Cast<XmlElement>().Select(f => f.InnerText + " " + f.GetAttribute("Size") + " " + f.GetAttribute("Date")));
            // The first child of a Directory element is the text node holding its name, placed
            // before its File elements.
            Assert.Equal("sub", doc.SelectSingleNode("/FileList/Directory").FirstChild.InnerText);
            Assert.NotNull(doc.SelectSingleNode("/FileList/Directory/File[.='lib.txt']"));
        }
    }
}
