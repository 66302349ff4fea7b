/*
 * Extracts a downloaded archive into the install path, then records that path and creates
 * shortcuts. The constructor creates the install directory and picks the route from the download
 * path. A path containing ".7z" uses the SharpSevenZip extractor and its events, and any other
 * path uses DotNetZip on a BackgroundWorker. Active starts or cancels that work. On completion,
 * both routes write a per-country registry value, place desktop and Start menu shortcuts, and
 * signal UNZIP_END through ProChange. Entries that would land outside the install path are skipped
 * on both routes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using GameLauncher.Source;
using Ionic.Zip;
using Microsoft.Win32;
using SharpSevenZip;
using SharpSevenZip.EventArguments;
using IWshRuntimeLibrary;

namespace GameLauncher.Zip
{
    internal class CGalZip : DownState
    {
        enum ENUM_ZIP_TYPE
        {
            ENUM_ZIP,
            ENUM_7ZIP
        }

        private CUserData m_UserData;
        private ZipFile m_Zip;
        private BackgroundWorker m_BWDown;
        /// <summary>
        /// Running 7z progress total: each Extracting event adds its PercentDelta, and the total is
        /// reported when each file starts.
        /// </summary>
        private int m_iCurrentpercent;
        private SharpSevenZipExtractor m_extr;
        private ENUM_ZIP_TYPE m_ZipType;
        private string m_strFileFullPath;
        private string m_strFileName;

        public CGalZip(CUserData _UserData)
        {
            m_UserData = _UserData;

            Init();
        }


        /// <summary>
        /// The parent is created before the directory itself, and Create does nothing if the
        /// directory already exists. A null or root install path fails here.
        /// </summary>
        private void Init()
        {
            m_iCurrentpercent = 0;
            Directory.GetParent(m_UserData.IntallPath).Create();

            var directoryInfo = new DirectoryInfo(m_UserData.IntallPath);
            if (!directoryInfo.Exists)
                directoryInfo.Create();

            // This is a substring test, so ".7z" anywhere in the path selects the 7z route. That
            // route returns before m_BWDown is built, so m_BWDown stays null for it.
            if (m_UserData.DownPath.Contains(@".7z"))
            {
                m_ZipType = ENUM_ZIP_TYPE.ENUM_7ZIP;
                return;
            }
            m_ZipType = ENUM_ZIP_TYPE.ENUM_ZIP;

            
            m_BWDown = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            // UnZip runs on the worker thread. ProgressChanged and RunWorkerCompleted come back on
            // the thread that called RunWorkerAsync when that thread has a synchronization
            // context, such as the WinForms UI thread.
            m_BWDown.DoWork += (s, e) => UnZip();
            m_BWDown.ProgressChanged += (s, e) => m_UserData.ProChange(s, e); ;
            // Runs after success, cancellation or an exception. The archive is released first,
            // then any exception is shown and also reported as DOWN_ERROR, and finally a full
            // collection and finalizer wait run.
            m_BWDown.RunWorkerCompleted += (s, e) =>
                                           {
                                               if (m_Zip != null)
                                               {
                                                   m_Zip.Dispose();
                                                   m_Zip = null;
                                               }
                                               if (e.Error != null)
                                               {
                                                   System.Windows.Forms.MessageBox.Show(e.Error.Message, "error");
                                                   ReportText(m_UserData, e.Error.Message, ENUM_CALLBACK.DOWN_ERROR);
                                               }
                                               GC.Collect();
                                               GC.WaitForPendingFinalizers();
                                           };
        }

        public override DownState Active(ENUM_INPUT _Input)
        {
            // STOP only cancels the zip worker; a running 7z extraction keeps going. In both cases
            // this state stays current.
            if (ENUM_INPUT.STOP == _Input)
            {
                if (ENUM_ZIP_TYPE.ENUM_ZIP == m_ZipType)
                    m_BWDown.CancelAsync();
                return this;
            }
            if (ENUM_ZIP_TYPE.ENUM_ZIP == m_ZipType)
            {
                // RunWorkerAsync throws InvalidOperationException while the worker is busy, so a
                // second non-STOP input must wait until the worker completes.
                m_BWDown.RunWorkerAsync();
                return this;
            }

            Un7zip();
            return this;
        }

        private void Un7zip()
        {
            SharpSevenZipBase.SetLibraryPath("7z.dll");

            m_extr = new SharpSevenZipExtractor(m_UserData.DownPath);
            // Handlers are attached before extraction begins, so no progress or completion event
            // is missed.
            m_extr.Extracting += extr_Extracting;
            m_extr.FileExtractionStarted += extr_FileExtractionStarted;
            m_extr.FileExists += extr_FileExists;
            m_extr.ExtractionFinished += extr_ExtractionFinished;

            var indexes = new List<int>();
            bool allInside = true;
            // Example: with install path C:\Game, an entry ..\x.dll resolves to C:\x.dll and is
            // dropped, while data\a.pak is kept. Any dropped entry switches the call from
            // whole-archive extraction to index-based extraction.
            foreach (var entry in m_extr.ArchiveFileData)
            {
                if (IsInsideInstallPath(entry.FileName))
                    indexes.Add(entry.Index);
                else
                    allInside = false;
            }

            if (allInside)
                m_extr.BeginExtractArchive(m_UserData.IntallPath);
            else
                m_extr.BeginExtractFiles(m_UserData.IntallPath, indexes.ToArray());
        }

        /// <summary>
        /// The base path is trimmed and given exactly one trailing separator before the prefix
        /// test, so C:\GameOld\f is not taken as inside C:\Game. Path.Combine returns a rooted
        /// entry name unchanged, so such a name passes only if it points inside the base.
        /// </summary>
        private bool IsInsideInstallPath(string _EntryName)
        {
            string basePath = Path.GetFullPath(m_UserData.IntallPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(Path.Combine(basePath, _EntryName));
            return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private void extr_FileExtractionStarted(object sender, FileInfoEventArgs e)
        {
            // The percentage is the running total from extr_Extracting, and the user state is the
            // entry name.
            m_UserData.ProChange(sender, new ProgressChangedEventArgs(m_iCurrentpercent, e.FileInfo.FileName));
        }

        private void extr_Extracting(object sender, ProgressEventArgs e)
        {
            m_iCurrentpercent += e.PercentDelta;
        }

        private void extr_FileExists(object sender, FileOverwriteEventArgs e)
        {
        }

        /// <summary>
        /// Country selects the registry hive, key and value name. Taiwan writes to LocalMachine,
        /// which needs write access to that hive. A country with no case writes no registry value
        /// but still gets shortcuts.
        /// </summary>
        private void extr_ExtractionFinished(object sender, EventArgs e)
        {
            switch (m_UserData.Country)
            {
                case "Gersang":
                    using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DRALEREL\Gersang\Korean"))
                        regkey.SetValue("InstallPath", m_UserData.IntallPath);
                    break;
                case "GerTest":
                    using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DRALEREL\Gersang\Korean"))
                        regkey.SetValue("TestPath", m_UserData.IntallPath);
                    break;
                case "Hongkong":
                    using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DRALEREL\Gersang\Hongkong"))
                        regkey.SetValue("TestPath", m_UserData.IntallPath);
                    break;
                case "Taiwan":
                    using (RegistryKey regkey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\VelneTor\Gersang"))
                    {
                        regkey.SetValue("InstallPath", m_UserData.IntallPath);
                        regkey.SetValue("Name", "run.exe");
                        regkey.SetValue("Version", "1.0");
                    }
                    break;
                case "Thailand":
                    using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Obrafen\Gersang\Thailand"))
                        regkey.SetValue("InstallPath", m_UserData.IntallPath);
                    break;
            }

            CreateShotCut(Environment.SpecialFolder.DesktopDirectory);
            CreateShotCut(Environment.SpecialFolder.StartMenu);

            // The first argument is the boxed UNZIP_END code rather than a worker. The percentage
            // is 109, which receivers can tell apart from 0–100 progress.
            m_UserData.ProChange((int)ENUM_CALLBACK.UNZIP_END, new ProgressChangedEventArgs((int)ENUM_CALLBACK.UNZIP_END, sender));   
            (sender as SharpSevenZipExtractor).Dispose();

            // Read-only is cleared first because FileInfo.Delete throws on a read-only file. The
            // archive is removed only after the extractor has been disposed.
            var archiveFile = new FileInfo(m_UserData.DownPath) { IsReadOnly = false };
            archiveFile.Delete();
        }

        private void UnZip()
        {
            m_Zip = new ZipFile(m_UserData.DownPath);
            int percent = 0,
                 current = 0;

            // Leftover .tmp files anywhere under the install path are removed before extraction
            // starts.
            DeleteFilesWithExtension(m_UserData.IntallPath, "tmp");
            m_BWDown.ReportProgress(0);

            foreach (var zipEntry in m_Zip.Entries)
            {
                // Cancelling returns before the registry and shortcut steps, so a stopped
                // extraction leaves no install record.
                if (m_BWDown.CancellationPending)
                    return;

                if (IsInsideInstallPath(zipEntry.FileName))
                    zipEntry.Extract(m_UserData.IntallPath, ExtractExistingFileAction.OverwriteSilently);
                // Skipped entries still count toward progress. With 3 entries the values are 33,
                // 66 and 100, and the clamp keeps the result at 100 or below.
                percent = ++current * 100 / m_Zip.Count;
                if (100 <= percent)
                    percent = 100;

                m_BWDown.ReportProgress(percent, zipEntry.FileName);
            }

            // Reached only when the loop has processed the last entry. An empty archive leaves
            // percent at 0 and records nothing.
            if (100 == percent)
            {
                switch (m_UserData.Country)
                {
                    case "Gersang":
                        using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DRALEREL\Gersang\Korean"))
                            regkey.SetValue("InstallPath", m_UserData.IntallPath);
                        break;
                    case "GerTest":
                        using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DRALEREL\Gersang\Korean"))
                            regkey.SetValue("TestPath", m_UserData.IntallPath);
                        break;
                    case "Hongkong":
                        using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DRALEREL\Gersang\Hongkong"))
                            regkey.SetValue("TestPath", m_UserData.IntallPath);
                        break;
                    case "Thailand":
                        using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Gersang\Thailand"))
                            regkey.SetValue("InstallPath", m_UserData.IntallPath);
                        break;
                    case "Global":
                        using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DRALEREL\Gersang\Korean"))
                            regkey.SetValue("InternationalPath", m_UserData.IntallPath);
                        break;
                    case "Taiwan":
                        using (RegistryKey regkey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\VelneTor\GERSANG"))
                            regkey.SetValue("InstallPath", m_UserData.IntallPath);
                        break;
                }

                CreateShotCut(Environment.SpecialFolder.DesktopDirectory);
                CreateShotCut(Environment.SpecialFolder.StartMenu);

                // Sent with no user state, so ProgressChanged receivers get 109 as the percentage.
                m_BWDown.ReportProgress((int)ENUM_CALLBACK.UNZIP_END);
            }
        }

        /// <summary>
        /// Recurses depth-first through every subdirectory. With a three-letter extension, Windows
        /// pattern matching also catches longer extensions that begin with it, such as .tmpx.
        /// </summary>
        private void DeleteFilesWithExtension(string _Path, string _Extension)
        {
            var dirs = Directory.GetDirectories(_Path);
            var files = Directory.GetFiles(_Path, @"*." + _Extension);

            foreach (string str in files) 
            {
                var fileInfo = new FileInfo(str);
                if (fileInfo.Exists)
                    fileInfo.Delete();
            }
            if (0 != dirs.Length)
            {
                foreach (string str in dirs)
                {
                    DeleteFilesWithExtension(str, _Extension);
                }
            }
        }
        /// <summary>
        /// Country picks the shortcut file name, with a fallback for unknown values. The link
        /// targets run.exe and uses run.ico inside the install path, and Save overwrites any
        /// existing link of that name.
        /// </summary>
        private void CreateShotCut(Environment.SpecialFolder _folder)
        {
            WshShell shell;
            var folderPath = Environment.GetFolderPath(_folder);
            shell = new WshShell();

            string shotcutname;
            switch (m_UserData.Country)
            {
                case "Gersang":
                    shotcutname = "Gersang";
                    break;
                case "GerTest":
                    shotcutname = "GerTest";
                    break;
                case "Global":
                    shotcutname = "Great Merchant";
                    break;
                case "Hongkong":
                    shotcutname = "GerHK";
                    break;
                case "Taiwan":
                    shotcutname = "GerTW";
                    break;
                case "Thailand":
                    shotcutname = "Great Merchant Thailand";
                    break;
                default:
                    shotcutname = "Gersang";
                    break;
            }

            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(folderPath + "/" + shotcutname + ".lnk");
            shortcut.TargetPath = m_UserData.IntallPath + @"\run.exe";
            shortcut.Description = "shotcut";
            shortcut.IconLocation = m_UserData.IntallPath + @"\run.ico";
            shortcut.Save();
        }

        public override void Exit()
        {

        }
        /// <summary>
        /// Changes the shared CUserData, so later states see the new path. Init has already created
        /// directories for the old path.
        /// </summary>
        public void SetFilePath(string _strFilePath)
        {
            m_UserData.IntallPath = _strFilePath;
        }
        public void SetFileFullPath(string _strFull)
        {
            m_strFileFullPath = _strFull;
        }
        public void SetFileName(string _strFileName)
        {
            m_strFileName = _strFileName;
        }
        public void SetZip()
        {
        }
    }
}
