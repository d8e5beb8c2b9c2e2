/*
 * Keeps a single running copy of the updater and loads the UI text for the user's language. At
 * startup, a named mutex detects an already-running copy. If one exists, that copy's window is
 * restored and brought to the front, and this process shuts itself down. Otherwise the language
 * resources are loaded first and the main window is then shown modally. The language is taken from
 * the current keyboard input culture. It falls back from the full culture name to the two-letter
 * language code, and then to English.
 */
using Calvirel.McQueenUpdater.Windows.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Reflection;

namespace Calvirel.McQueenUpdater.Windows.UI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [DllImport("User32")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
        [DllImport("User32")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        const int SW_SHOWNORMAL = 1;
        const int SW_RESTORE = 9;

        /// <summary>
        /// Held in a static field so the mutex handle stays referenced while this process runs.
        /// </summary>
        private static Mutex _instanceMutex;

        public static App CurrentApp => Application.Current as App;
        /// <summary>
        /// Culture name recorded by ChangeLanguage, such as "ja-JP".
        /// </summary>
        public string CurrentLanguage { get; set; }
        public bool IsUpdating { get; set; }
        protected override void OnStartup(StartupEventArgs e)
        {
            // Each shutdown step has its own try, so if one throws, the next, harsher step still
            // runs.
            if (IsTheSameProcessRunning())
            {
                ShowRunningAppWindow();

                try
                {
                    App.Current.Shutdown();
                }
                catch { /*无需处理*/}

                try
                {
                    System.Environment.Exit(1);
                }
                catch { /*无需处理*/}

                try
                {
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
                catch { /*无需处理*/}
            }
            else
            {
                base.OnStartup(e);
                ChangeLanguage();
                this.MainWindow = new MainWindow();
                // ShowDialog blocks here until the main window closes.
                MainWindow.ShowDialog();
            }
        }

        public static void ChangeLanguage()
        {
            // Uses the keyboard input language, not the thread UI culture. For Japanese input this
            // gives cultureName "ja-JP" and languageName "ja".
            var currentLanguage = System.Windows.Forms.InputLanguage.CurrentInputLanguage.Culture;

            var languageName = currentLanguage.TwoLetterISOLanguageName;
            var cultureName = currentLanguage.Name;
            string resourceName = null;

            Log.Debug("Language: " + languageName + ", " + cultureName);

            // 清除之前设置的语言的资源
            var oldRd = Application.Current.Resources.MergedDictionaries.FirstOrDefault(r => r.Source.ToString().Contains("Languages/Lang."));
            // Removing the previous language dictionary stops repeated calls from stacking
            // dictionaries, which would leave earlier keys in effect.
            if (oldRd != null)
            {
                Application.Current.Resources.MergedDictionaries.Remove(oldRd);
            }

            // 首先查找culture名对应的资源
            // ja-jp
            resourceName = findLanguagesResourceName(cultureName);


            // 找不到culture名对应的资源，则使用语言名
            // ja
            if (string.IsNullOrEmpty(resourceName))
            {
                resourceName = findLanguagesResourceName(languageName);
            }

            // 如果找不到语言名对应的资源，则使用英文
            if (string.IsNullOrEmpty(resourceName))
            {
                // Last fallback; it is already a .xaml path, so the later .baml replacement leaves
                // it unchanged.
                resourceName = "Languages/Lang.en.xaml";
            }


            // 使用资源
            var rd = new ResourceDictionary
            {
                Source = new Uri(resourceName.Replace(".baml", ".xaml"), UriKind.Relative)
            };
            // Compiled entries are listed as .baml, but the relative resource URI must name the
            // .xaml source, hence the replacement above.
            Application.Current.Resources.MergedDictionaries.Add(rd);

            // 记录语言名
            CurrentApp.CurrentLanguage = cultureName;
        }

        private static string findLanguagesResourceName(string name)
        {
            // 获取整个语言资源清单
            string[] resources = null;
            var mainAssembly = Assembly.GetExecutingAssembly();
            // Compiled XAML is embedded in the "<assembly name>.g.resources" manifest resource,
            // whose keys are enumerated here.
            var resourceManifestResourceName = mainAssembly.GetName().Name + ".g.resources";
            using (var stream = mainAssembly.GetManifestResourceStream(resourceManifestResourceName))
            {
                using (var reader = new ResourceReader(stream))
                {
                    resources = reader.Cast<DictionaryEntry>()
                        .Select(entry => (string)entry.Key)
                        .ToArray();
                }
            }

            if (resources == null)
            {
                return null;
            }

            // Both sides are lowercased before comparing. For "ja-JP" this searches for
            // "languages/lang.ja-jp.baml" and returns the first matching key, or null if none
            // matches.
            return resources.FirstOrDefault(l => l.ToLower().Contains("languages/lang." + name.ToLower() + ".baml"));
        }


        public static bool IsTheSameProcessRunning()
        {
            bool firstCreated;
            // Requests initial ownership; firstCreated comes back false when a mutex with this
            // name already exists, meaning another instance is running.
            _instanceMutex = new Mutex(true,
                "Calvirel.McQueenUpdater.Windows.UI",
                out firstCreated);
            return !firstCreated;
        }

        public static void ShowRunningAppWindow()
        {
            //获得当前运行的Process 
            Process instance = Process.GetCurrentProcess();

            // Looks for processes with the same name as this one and skips itself. Only the first
            // other match is restored (SW_RESTORE) and brought to the foreground.
            foreach (Process Proc in Process.GetProcessesByName(instance.ProcessName))
            {
                if (Proc.Id != instance.Id)
                {				//显示已运行的程序 
                    App.ShowWindowAsync(Proc.MainWindowHandle, App.SW_RESTORE);
                    App.SetForegroundWindow(Proc.MainWindowHandle);
                    break;
                }
            }
        }
    }
}
