using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace MiaoQianAppleMaster
{
    public partial class MainWindow : Window
    {
        private string _ipaPath;
        private string _p12Path;
        private string _profilePath;
        private bool _isBusy;
        private readonly List<DylibEntry> _dynamicLibraries = new List<DylibEntry>();
        private readonly List<string> _removedDynamicLibraryLinks = new List<string>();

        public MainWindow()
        {
            InitializeComponent();
            RestoreRememberedCredentials();
            // Credentials are saved on close as well as before each signing run.
            // TryRememberCredentials swallows its own failures, so closing is never blocked.
            Closing += (_, __) => TryRememberCredentials();
        }

        private void RestoreRememberedCredentials()
        {
            try
            {
                // A null result means nothing was stored. Any exception leaves the fields unset
                // and only changes the status text.
                Options.StoredCredentials remembered = Options.CredentialVault.Load();
                if (remembered == null)
                {
                    return;
                }

                _p12Path = remembered.P12Path;
                _profilePath = remembered.ProfilePath;
                P12Box.Text = remembered.P12Path;
                ProfileBox.Text = remembered.ProfilePath;
                PasswordBox.Password = remembered.Password;
                StatusText.Text = "已回填常用的证书和描述文件，签名前可重新选择。";
            }
            catch
            {
                StatusText.Text = "记住的证书信息不可用，可重新选择后继续签名。";
            }
        }

        private void TryRememberCredentials()
        {
            // Saving is skipped unless both files still exist and a password is entered, so a
            // half-filled form never overwrites the stored set.
            if (string.IsNullOrEmpty(_p12Path) || !File.Exists(_p12Path) ||
                string.IsNullOrEmpty(_profilePath) || !File.Exists(_profilePath) ||
                string.IsNullOrEmpty(PasswordBox.Password))
            {
                return;
            }

            try
            {
                Options.StoredCredentials stored = Options.CredentialVault.Save(
                    _p12Path,
                    PasswordBox.Password,
                    _profilePath);
                // The paths returned by Save replace the selected ones, so signing and the next
                // restore use the same files.
                _p12Path = stored.P12Path;
                _profilePath = stored.ProfilePath;
                P12Box.Text = stored.P12Path;
                ProfileBox.Text = stored.ProfilePath;
            }
            catch
            {
                // Closing should not be interrupted if the local credential cache cannot be updated.
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Only the first dropped file is checked, matching Window_Drop; any further files are
            // ignored.
            e.Effects = HasIpa(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private async void Window_Drop(object sender, DragEventArgs e)
        {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // A drop is ignored while a load, an inspection or a signing run is in progress.
            if (!_isBusy && files != null && files.Length > 0 && IsIpa(files[0]))
            {
                await LoadIpaAsync(files[0]);
            }
        }

        private static bool HasIpa(IDataObject data)
        {
            string[] files = data.GetData(DataFormats.FileDrop) as string[];
            return files != null && files.Length > 0 && IsIpa(files[0]);
        }

        private static bool IsIpa(string path)
        {
            return string.Equals(Path.GetExtension(path), ".ipa", StringComparison.OrdinalIgnoreCase);
        }

        private async void ChooseIpa_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "IPA 安装包 (*.ipa)|*.ipa",
                Title = "选择要签名的 IPA"
            };

            if (dialog.ShowDialog(this) == true)
            {
                await LoadIpaAsync(dialog.FileName);
            }
        }

        private async Task LoadIpaAsync(string path)
        {
            SetBusy(true, "正在读取 IPA 基本信息…");

            try
            {
                // Parsing and the dylib scan run off the UI thread. Controls are touched only
                // after the await, which resumes on the dispatcher.
                Options.IpaMetadata metadata = await Task.Factory.StartNew<Options.IpaMetadata>(() =>
                {
                    Options.IpaMetadata item = Options.IpaParser.Read(path);
                    item.ExistingDynamicLibraries = Options.DylibScanner.GetDynamicLibraryInfo(path, item.ExecutableName);
                    return item;
                });

                // _ipaPath is set only after a successful read, so a failed load keeps the
                // previous IPA.
                _ipaPath = path;
                IpaPathText.Text = path;
                AppNameBox.Text = metadata.DisplayName;
                VersionBox.Text = metadata.Version;
                BuildBox.Text = metadata.BuildNumber;
                BundleIdBox.Text = metadata.BundleIdentifier;
                // Pending additions and removals belong to the previous IPA and are discarded.
                _dynamicLibraries.Clear();
                _removedDynamicLibraryLinks.Clear();
                DylibList.Items.Clear();
                foreach (string library in metadata.ExistingDynamicLibraries)
                {
                    DylibEntry item = new DylibEntry { LoadPath = library, IsUserAdded = false };
                    _dynamicLibraries.Add(item);
                    DylibList.Items.Add(item);
                }
                if (metadata.ExistingDynamicLibraries.Count == 0)
                {
                    // The placeholder is a disabled ListBoxItem rather than a DylibEntry. The
                    // "is DylibEntry" checks never treat it as a library, and it never reaches the
                    // signing request.
                    ListBoxItem empty = new ListBoxItem();
                    empty.Content = "当前 IPA 没有检测到动态库";
                    empty.IsEnabled = false;
                    DylibList.Items.Add(empty);
                }
                AddDylibButton.IsEnabled = true;
                RemoveDylibButton.IsEnabled = false;
                InspectButton.IsEnabled = true;
                StatusText.Text = "已读取 IPA：发现 " + metadata.ExistingDynamicLibraries.Count + " 个动态库，可继续添加或移除动态库。";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "读取 IPA 失败：" + ex.Message, "秒签苹果大师", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "读取 IPA 失败";
            }
            finally
            {
                SetBusy(false, null);
            }
        }

        private void ChooseP12_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "P12 证书 (*.p12)|*.p12",
                Title = "选择 P12 证书"
            };

            if (dialog.ShowDialog(this) == true)
            {
                _p12Path = dialog.FileName;
                P12Box.Text = dialog.FileName;
            }
        }

        private void ChooseProfile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "描述文件 (*.mobileprovision)|*.mobileprovision",
                Title = "选择描述文件"
            };

            if (dialog.ShowDialog(this) == true)
            {
                _profilePath = dialog.FileName;
                ProfileBox.Text = dialog.FileName;
            }
        }

        private void AddDylib_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_ipaPath))
            {
                return;
            }

            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "Mach-O 动态库 (*.dylib)|*.dylib",
                Title = "选择要注入的 dylib"
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // Added libraries are keyed by their load path inside the bundle, e.g. C:\x\hook.dylib
            // becomes @executable_path/Frameworks/hook.dylib. Two files with the same name would
            // collide there, so the duplicate is rejected. The comparison is ordinal, so case
            // matters.
            string name = "@executable_path/Frameworks/" + Path.GetFileName(dialog.FileName);
            if (_dynamicLibraries.Any(delegate(DylibEntry item) { return string.Equals(item.LoadPath, name, StringComparison.Ordinal); }))
            {
                MessageBox.Show(this, "已经添加相同文件名的动态库：" + name, "秒签苹果大师", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DylibEntry entry = new DylibEntry
            {
                LoadPath = name,
                FullPath = dialog.FileName,
                IsUserAdded = true
            };
            _dynamicLibraries.Add(entry);
            DylibList.Items.Add(entry);
            DylibList.SelectedItem = entry;
            StatusText.Text = "已添加动态库：" + Path.GetFileName(dialog.FileName);
        }

        private void RemoveDylib_Click(object sender, RoutedEventArgs e)
        {
            DylibEntry selected = DylibList.SelectedItem as DylibEntry;
            if (selected == null)
            {
                return;
            }

            MessageBoxResult result = MessageBox.Show(this, "确定移除这个动态库？\n" + selected.LoadPath, "秒签苹果大师", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Only libraries from the original IPA are recorded for removal; a user-added one is
            // simply dropped. The Contains check keeps the removal list free of duplicates.
            if (!selected.IsUserAdded && !_removedDynamicLibraryLinks.Contains(selected.LoadPath))
            {
                _removedDynamicLibraryLinks.Add(selected.LoadPath);
            }
            _dynamicLibraries.Remove(selected);
            DylibList.Items.Remove(selected);
            RemoveDylibButton.IsEnabled = false;
            StatusText.Text = selected.IsUserAdded ? "已移除新添加的动态库" : "已登记移除原 IPA 动态库";
        }

        private void DylibList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Remove stays disabled while busy, even when the selection changes.
            RemoveDylibButton.IsEnabled = !_isBusy && DylibList.SelectedItem is DylibEntry;
        }

        private async void InspectCertificate_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_ipaPath) || !File.Exists(_ipaPath))
            {
                MessageBox.Show(this, "请先选择要签名的 IPA", "秒签苹果大师", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetBusy(true, "正在读取描述文件…");

            try
            {
                // Only the IPA path is passed here; the selected profile and P12 are not used.
                Options.CertificateInfo inspection = await Options.CertificateReader.InspectCertificateAsync(_ipaPath);
                StatusText.Text = "已读取描述文件：" + inspection.CertificateName;
                CertificateInspectionWindow detail = new CertificateInspectionWindow(inspection);
                detail.Owner = this;
                detail.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusText.Text = "读取证书信息失败";
                MessageBox.Show(this, "读取描述文件失败：" + ex.Message, "查看描述文件", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false, null);
            }
        }

        private async void Sign_Click(object sender, RoutedEventArgs e)
        {
            string validation = ValidateInputs();
            if (validation != null)
            {
                MessageBox.Show(this, validation, "秒签苹果大师", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Credentials are saved before signing starts, so they stay remembered even if signing
            // fails.
            TryRememberCredentials();
            SetBusy(true, "正在签名，请稍候…");

            try
            {
                string outputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "秒签苹果大师输出");
                Directory.CreateDirectory(outputDirectory);
                // Output goes to a fixed folder under the user profile. The name comes from the
                // trimmed app name with invalid characters replaced, e.g. "My:App" gives
                // "My_App-已签名.ipa".
                string outputPath = Path.Combine(outputDirectory, SafeFileName(AppNameBox.Text.Trim()) + "-已签名.ipa");

                // The profile check is started here and must pass before signing starts.
                Task profileCheck = Options.PackageBuilder.EnsureUsableProfileAsync(new Options.SigningOptions
                {
                    IpaPath = _ipaPath,
                    P12Path = _p12Path,
                    P12Password = PasswordBox.Password,
                    ProfilePath = _profilePath,
                    DisplayName = AppNameBox.Text.Trim(),
                    Version = VersionBox.Text.Trim(),
                    BundleIdentifier = BundleIdBox.Text.Trim()
                });

                // Only user-added entries carry a FullPath and go into AdditionalDynamicLibraries.
                // Original libraries reach the request only through RemovedDynamicLibraries, and
                // only when removed.
                Options.SigningRequest request = new Options.SigningRequest
                {
                    IpaPath = _ipaPath,
                    P12Path = _p12Path,
                    P12Password = PasswordBox.Password,
                    ProfilePath = _profilePath,
                    OutputPath = outputPath,
                    DisplayName = AppNameBox.Text.Trim(),
                    Version = VersionBox.Text.Trim(),
                    BundleIdentifier = BundleIdBox.Text.Trim(),
                    AdditionalDynamicLibraries = _dynamicLibraries.Where(delegate(DylibEntry item) { return item.IsUserAdded; }).Select(delegate(DylibEntry item) { return item.FullPath; }).ToList(),
                    RemovedDynamicLibraries = new List<string>(_removedDynamicLibraryLinks)
                };

                // The callback can run off the UI thread. BeginInvoke queues the text change on
                // the dispatcher without blocking the caller.
                Action<string> reportStatus = delegate(string line)
                {
                    this.Dispatcher.BeginInvoke(new Action(delegate { StatusText.Text = line; }));
                };

                // A failed profile check reaches the outer catch and marks the run as failed.
                await profileCheck;

                await Options.PackageSigner.SignAsync(request, reportStatus);

                StatusText.Text = "签名完成：" + outputPath;
                MessageBox.Show(this, "签名完成。\n\n输出文件：\n" + outputPath, "秒签苹果大师", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusText.Text = "签名失败，未生成最终 IPA";
                MessageBox.Show(this, "签名失败：" + ex.Message, "秒签苹果大师", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false, null);
            }
        }

        /// <summary>
        /// Checks run in form order and return the first message, or null when all pass. Paths are
        /// re-checked on disk because remembered files may no longer exist.
        /// </summary>
        private string ValidateInputs()
        {
            if (string.IsNullOrEmpty(_ipaPath) || !File.Exists(_ipaPath))
            {
                return "请先选择要签名的 IPA";
            }
            if (string.IsNullOrEmpty(_p12Path) || !File.Exists(_p12Path))
            {
                return "请先选择 P12 证书";
            }
            if (string.IsNullOrEmpty(PasswordBox.Password))
            {
                return "请填写证书密码";
            }
            if (string.IsNullOrEmpty(_profilePath) || !File.Exists(_profilePath))
            {
                return "请先选择描述文件";
            }
            if (string.IsNullOrWhiteSpace(AppNameBox.Text))
            {
                return "App 名称不能为空";
            }
            return null;
        }

        /// <summary>
        /// Buttons that depend on the IPA re-check that the file still exists. A deleted IPA
        /// therefore leaves Inspect and Add disabled after any busy phase.
        /// </summary>
        private void SetBusy(bool busy, string message)
        {
            _isBusy = busy;
            SignButton.IsEnabled = !busy;
            ChooseIpaButton.IsEnabled = !busy;
            InspectButton.IsEnabled = !busy && !string.IsNullOrEmpty(_ipaPath) && File.Exists(_ipaPath);
            AddDylibButton.IsEnabled = !busy && !string.IsNullOrEmpty(_ipaPath) && File.Exists(_ipaPath);
            RemoveDylibButton.IsEnabled = !busy && (DylibList.SelectedItem is DylibEntry);
            Cursor = busy ? Cursors.Wait : Cursors.Arrow;
            if (!string.IsNullOrEmpty(message))
            {
                StatusText.Text = message;
            }
        }

        private static string SafeFileName(string value)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(c, '_');
            }
            // A name that is empty or whitespace after replacement falls back to "Signed".
            return string.IsNullOrWhiteSpace(value) ? "Signed" : value;
        }

        /// <summary>
        /// LoadPath is shown in the list and used for duplicate checks and removal.
        /// FullPath is set only for user-added entries. ToString supplies the list text.
        /// </summary>
        private sealed class DylibEntry
        {
            public string LoadPath;
            public string FullPath;
            public bool IsUserAdded;
            public override string ToString() { return LoadPath + (IsUserAdded ? "（新增）" : "（原有）"); }
        }
    }
}
