/*
 * Tests drive the installer form against a local HTTP server process that serves the patch files,
 * reached through the http_proxy variable set once for the fixture. Each test gets a fresh
 * temporary game folder holding a copy of the game executable, opens the form, and presses its
 * buttons through reflection on private fields. Pump waits for asynchronous results by processing
 * Windows Forms events until a condition holds or 20 seconds pass. A timer started by Open closes
 * each message box and records its text in messages, which tests compare with the resource
 * strings. Teardown disposes the form, kills every game process and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MPatchrInstaller.Properties;
using NUnit.Framework;

namespace MPatchrInstaller.Tests
{
    [TestFixture]
    public class InstallerTests
    {
        /// <summary>
        /// The test output folder, which must also hold PatchHost.exe, MPatchrInstaller.exe and
        /// McnCraft.exe.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The server is given this folder's parent as its root, so the served paths begin with
        /// /MPatchr/.
        /// </summary>
        static readonly string Served = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs/patch-host/MPatchr"));
        /// <summary>
        /// Message box texts in the order the timer closed them; cleared before each test.
        /// </summary>
        readonly List<string> messages = new List<string>();
        Process host;
        string game;
        MPatchrInstaller form;

        /// <summary>
        /// Where an install is expected to write the downloaded loader.
        /// </summary>
        string Loader { get { return Path.Combine(game, "McnCraft_Data/Mono/__Internal.dll"); } }

        [TestFixtureSetUp]
        public void StartPatchHost()
        {
            // Binding to port 0 lets the system pick a free port, which is released again so the
            // server can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            host = Start("mono", Quote(Path.Combine(Bin, "PatchHost.exe")) + " " + Quote(Path.GetDirectoryName(Served)) + " " + port);
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
            // Waits until the server accepts connections, because the tests would fail if they
            // started earlier.
            Pump(() =>
            {
                try { new TcpClient("127.0.0.1", port).Close(); return true; }
                catch (SocketException) { return false; }
            });
        }

        [TestFixtureTearDown]
        public void StopPatchHost()
        {
            host.Kill();
        }

        [SetUp]
        public void MakeGameFolder()
        {
            // A random folder per test keeps installs and uninstalls of different tests apart.
            game = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Both subfolders must exist because the loader is written into Mono and the uninstall
            // test puts a file into Plugins.
            Directory.CreateDirectory(Path.Combine(game, "McnCraft_Data/Mono"));
            Directory.CreateDirectory(Path.Combine(game, "McnCraft_Data/Plugins"));
            File.Copy(Path.Combine(Bin, "McnCraft.exe"), Path.Combine(game, "McnCraft.exe"));
            messages.Clear();
        }

        [TearDown]
        public void StopGame()
        {
            // Disposing the form also disposes the closing timer through the Disposed handler in
            // Open.
            if (form != null) form.Dispose();
            form = null;
            // Kills games restarted by the installer as well, and waits for them to exit before
            // their folder is deleted.
            foreach (Process running in Process.GetProcessesByName("McnCraft")) running.Kill();
            Pump(() => Process.GetProcessesByName("McnCraft").Length == 0);
            Directory.Delete(game, true);
        }

        [Test]
        public void FormShowsTheEnglishTexts()
        {
            Open();
            Assert.AreEqual("MPatchr", form.Text);
            Assert.AreEqual("MPatchr", Get<Label>("label1").Text);
            Assert.AreEqual("Install Current Version", Get<Button>("InstallButton").Text);
            Assert.AreEqual("Idle", Status);
            Assert.IsFalse(Get<Label>("doNotDistribute").Visible);
        }

        [Test]
        public void InstallDownloadsTheLoaderAndRestartsTheGame()
        {
            int before = StartGame().Id;
            // A leftover file that an install must remove, as checked below.
            File.WriteAllText(Path.Combine(game, "DbgHelp.dll"), "legacy");
            Open();
            Get<Button>("InstallButton").PerformClick();
            // The install finishes asynchronously, so events are pumped until the status label
            // reports success.
            Pump(() => Status == strings.status_patch_success);
            CollectionAssert.AreEqual(File.ReadAllBytes(Path.Combine(Served, "PatchLoader.dll")), File.ReadAllBytes(Loader));
            Assert.IsFalse(File.Exists(Path.Combine(game, "DbgHelp.dll")));
            AssertGameRunsAgain(before);
        }

        [Test]
        public void ShiftClickInstallsTheBetaOfTheTypedKey()
        {
            StartGame();
            Open();
            Button install = Get<Button>("InstallButton");
            // The button centre in screen coordinates, so xdotool can click it while holding Shift
            // and then type "beta" and Enter into the prompt that opens; the expected result is
            // PatchLoaderbeta.dll.
            Point centre = install.PointToScreen(new Point(install.Width / 2, install.Height / 2));
            Start("xdotool", "windowfocus --sync " + form.Handle + " mousemove " + centre.X + " " + centre.Y +
                " keydown shift click 1 keyup shift sleep 1 key b e t a Return");
            Pump(() => Status == strings.status_patch_success);
            CollectionAssert.AreEqual(File.ReadAllBytes(Path.Combine(Served, "PatchLoaderbeta.dll")), File.ReadAllBytes(Loader));
        }

        [Test]
        public void PatchArgumentInstallsAtLoadAndExits()
        {
            int before = StartGame().Id;
            // A separate installer process given "patch" must install, restart the game and exit
            // within 30 seconds without any click.
            Process installer = Start("mono", Quote(Path.Combine(Bin, "MPatchrInstaller.exe")) + " patch");
            Assert.IsTrue(installer.WaitForExit(30000));
            CollectionAssert.AreEqual(File.ReadAllBytes(Path.Combine(Served, "PatchLoader.dll")), File.ReadAllBytes(Loader));
            AssertGameRunsAgain(before);
        }

        [Test]
        public void UninstallDeletesThePatchFilesAndRestartsTheGame()
        {
            // Files in the game root, Mono and Plugins that an uninstall must delete.
            string[] files = { "McnCraft_Data/Mono/__Internal.dll", "MPatchrMain.dll", "mpch.json", "discord-rpc.dll", "NSpeex.dll",
                "CSCore.dll", "DbgHelp.dll", "McnCraft_VR.lnk", "vr.dll", "McnCraft_Data/Plugins/openvr_api.dll" };
            foreach (string file in files) File.WriteAllText(Path.Combine(game, file), "patch");
            int before = StartGame().Id;
            Open();
            Get<Button>("UninstallButton").PerformClick();
            foreach (string file in files) Assert.IsFalse(File.Exists(Path.Combine(game, file)), file);
            // Exactly one message box appears, carrying the success text.
            CollectionAssert.AreEqual(new[] { strings.uninstall_success }, messages);
            AssertGameRunsAgain(before);
        }

        [Test]
        public void InstallStopsWithoutOneRunningGameTheLoaderOrTheHost()
        {
            Open();
            Button install = Get<Button>("InstallButton");
            // The first click finds no game, the second finds two; both attempts must leave the
            // buttons enabled and write no loader.
            install.PerformClick();
            StartGame();
            Process second = StartGame();
            install.PerformClick();
            CollectionAssert.AreEqual(new[] { strings.mcn_notrunning, strings.mcn_multiple }, messages);
            Assert.IsTrue(install.Enabled && Get<Button>("UninstallButton").Enabled);
            Assert.IsFalse(File.Exists(Loader));

            second.Kill();
            Pump(() => Process.GetProcessesByName("McnCraft").Length == 1);
            // Calls the private InstallAsync directly with false and "missing", which is expected
            // to end with the status "Install fail" and the button enabled again.
            typeof(MPatchrInstaller).GetMethod("InstallAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { false, "missing" });
            Pump(() => Status == "Install fail");
            Assert.IsTrue(install.Enabled);

            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // A proxy on port 1 cannot be reached, so the download fails; the old proxy is
            // restored right after the click.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            install.PerformClick();
            WebRequest.DefaultWebProxy = proxy;
            // Checked without pumping, so the failure message box must already have been shown and
            // closed by the timer before PerformClick returned.
            StringAssert.StartsWith(strings.status_patch_failed, messages[messages.Count - 1]);
            Assert.IsTrue(install.Enabled);
        }

        [Test]
        public void LanguageButtonsSwitchTheTexts()
        {
            Open();
            Button install = Get<Button>("InstallButton");
            Get<Button>("jpButton").PerformClick();
            Assert.AreEqual("最新バージョンをインストール", install.Text);
            Assert.AreEqual("待機中", Status);
            // The resource strings follow the chosen language too, not only the form's controls.
            Assert.AreEqual("MCN が起動していません。\nMCN を起動してください。\n", strings.mcn_notrunning);
            Get<Button>("ruButton").PerformClick();
            Assert.AreEqual("Установить текущую версию", install.Text);
            Assert.AreEqual("Ожидание", Status);
            Get<Button>("enButton").PerformClick();
            Assert.AreEqual("Install Current Version", install.Text);
            Assert.AreEqual("Idle", Status);
        }

        [Test]
        public void AboutShowsTheFullCredits()
        {
            Open();
            Get<Button>("about_button").PerformClick();
            CollectionAssert.AreEqual(new[] { strings.credit_full }, messages);
        }

        // The form as Program creates it, shown, with a timer that closes each message box it opens and keeps its text.
        void Open()
        {
            form = new MPatchrInstaller(new string[0]);
            form.Show();
            // Every 100 ms the timer looks for an open form with a private msgbox_text field,
            // records that text, closes the form, and handles at most one such form per tick.
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms)
                {
                    FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text == null) continue;
                    messages.Add((string)text.GetValue(open));
                    open.Close();
                    return;
                }
            };
            closer.Start();
            form.Disposed += delegate { closer.Dispose(); };
        }

        T Get<T>(string name)
        {
            // Reads a private field of the form; a wrong name makes GetField return null, so the
            // call throws NullReferenceException.
            return (T)typeof(MPatchrInstaller).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        string Status { get { return Get<Label>("statusLbl").Text; } }

        Process StartGame()
        {
            return Start(Path.Combine(game, "McnCraft.exe"), "");
        }

        void AssertGameRunsAgain(int before)
        {
            // Exactly one game must run again, under a new process id, started from the copy in
            // the test folder.
            Pump(() => Process.GetProcessesByName("McnCraft").Length == 1);
            Process running = Process.GetProcessesByName("McnCraft")[0];
            Assert.AreNotEqual(before, running.Id);
            Assert.AreEqual(Path.Combine(game, "McnCraft.exe"), running.MainModule.FileName);
        }

        static Process Start(string file, string arguments)
        {
            // Without the shell, the file is started directly with the given arguments.
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
        }

        static string Quote(string path)
        {
            // Wraps a path in double quotes so spaces in it survive as one argument.
            return "\"" + path + "\"";
        }

        static void Pump(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // DoEvents lets form handlers, the closing timer and continuations on the UI thread
            // run while waiting.
            while (!done() && watch.Elapsed.TotalSeconds < 20)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // After 20 seconds without the condition holding, this assertion fails the test.
            Assert.IsTrue(done());
        }
    }
}
