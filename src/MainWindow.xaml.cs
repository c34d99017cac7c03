/*
 * Drives the single-window vault through three grids: setup when no profile row exists, login when
 * one does, and the vault once a key sits in _vaultKey. The password unlock and the Windows Hello
 * unlock both end by DPAPI-unwrapping the stored key and calling LoadAndDisplayVault, which
 * reloads _allEntries and passes them through FilterEntries into the list. Selecting an item
 * decrypts its password into _activePlaintextPassword, which the copy, save and strength-meter
 * code read. The edit, save, favorite and delete handlers write through DatabaseHelper and then
 * reload the whole list instead of patching it. Locking and restoring both null the key and return
 * to the login grid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Windows.Security.Credentials.UI;

namespace Passwords
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in Window_Loaded and replaced after a restore; every handler reaches the
        /// database through it.
        /// </summary>
        private DatabaseHelper _db;
        /// <summary>
        /// Null before setup, after a restore clears it, or when a restored file has no profile
        /// row. Both unlock paths return early while it is null.
        /// </summary>
        private UserProfile? _profile;
        /// <summary>
        /// The unwrapped 32-byte AES key. Null means locked, and every method that decrypts or
        /// reloads entries returns early in that state.
        /// </summary>
        private byte[]? _vaultKey;

        /// <summary>
        /// _allEntries is the full list from the last GetEntries call, and _filteredEntries is the
        /// subset bound to LstEntries. Selected items are therefore these same objects, and
        /// BtnSave_Click edits them in place.
        /// </summary>
        private List<VaultEntry> _allEntries = new List<VaultEntry>();
        private List<VaultEntry> _filteredEntries = new List<VaultEntry>();
        private VaultEntry? _selectedEntry;
        /// <summary>
        /// Holds either an entry filter ("All", "Favorites", "Login", "Tarjeta", "Nota") or a panel
        /// name ("Audit", "Backup", "Support"). FilterEntries treats the panel names as All through
        /// its default arm.
        /// </summary>
        private string _currentCategory = "All";

        private bool _isEditMode = false;
        private bool _isNewEntry = false;
        /// <summary>
        /// While _isPasswordVisible is false, the password box shows only bullets. In that state
        /// _activePlaintextPassword is the real value that copy, save and the strength meter read.
        /// </summary>
        private bool _isPasswordVisible = false;
        private string _activePlaintextPassword = string.Empty;

        /// <summary>
        /// Ticks once a second while a copied password is pending. _clipboardCountdown counts those
        /// ticks down from 30 before the clipboard is cleared.
        /// </summary>
        private readonly DispatcherTimer _clipboardTimer;
        private int _clipboardCountdown = 30;

        public MainWindow()
        {
            InitializeComponent();
            
            // The timer is only built here; BtnCopyPass_Click is what starts it.
            _clipboardTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _clipboardTimer.Tick += ClipboardTimer_Tick;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The relative path resolves against the process's current directory. Backup,
                // restore and the Backup panel use the same "vault.db" literal, so they all point
                // at this one file.
                _db = new DatabaseHelper("vault.db");
                _profile = _db.GetProfile();

                // No profile row means no vault exists yet, so only the setup grid is shown.
                if (_profile == null)
                {
                    SetupGrid.Visibility = Visibility.Visible;
                    LoginGrid.Visibility = Visibility.Collapsed;
                    VaultGrid.Visibility = Visibility.Collapsed;
                }
                else
                {
                    SetupGrid.Visibility = Visibility.Collapsed;
                    LoginGrid.Visibility = Visibility.Visible;
                    VaultGrid.Visibility = Visibility.Collapsed;

                    // Configure initial biometric toggle states
                    if (!_profile.IsBiometricsEnabled)
                    {
                        BtnBioUnlock.IsEnabled = false;
                        LblBioStatus.Text = "Deshabilitado en ajustes";
                        LblBioStatus.Foreground = (SolidColorBrush)Application.Current.Resources["TextSecondary"];
                    }
                    else
                    {
                        BtnBioUnlock.IsEnabled = true;
                        LblBioStatus.Text = "Listo para escanear";
                        LblBioStatus.Foreground = (SolidColorBrush)Application.Current.Resources["CyanAccent"];
                        // Called only when biometrics are on. It queues the Hello prompt on the
                        // dispatcher instead of prompting inline.
                        AutoStartBiometricLogin();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al inicializar la base de datos: {ex.Message}", "Error de Sistema", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so presses of other buttons are
            // ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        // =========================================================
        // SETUP AND LOGIN MANAGEMENT
        // =========================================================

        private void BtnCreateVault_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order: empty or whitespace-only, mismatch, then fewer than 8
            // UTF-16 characters. The first check that fails sets the error and stops.
            string pass = TxtSetupPassword.Password;
            string confirm = TxtSetupPasswordConfirm.Password;

            if (string.IsNullOrWhiteSpace(pass))
            {
                LblSetupError.Text = "La contraseña maestra no puede estar vacía.";
                return;
            }
            if (pass != confirm)
            {
                LblSetupError.Text = "Las contraseñas no coinciden.";
                return;
            }
            if (pass.Length < 8)
            {
                LblSetupError.Text = "La contraseña maestra debe tener al menos 8 caracteres.";
                return;
            }

            try
            {
                // The 16-byte salt and the PBKDF2 output are stored only as a verifier for later
                // logins; neither one encrypts entries.
                byte[] salt = CryptoHelper.GenerateRandomBytes(16);
                string saltBase64 = Convert.ToBase64String(salt);
                string hashBase64 = Convert.ToBase64String(CryptoHelper.DeriveKey(pass, salt));

                // The vault key is independent random bytes, not derived from the master password.
                // It goes into memory right away, so the vault opens without a separate login.
                byte[] rawVaultKey = CryptoHelper.GenerateRandomBytes(32);
                _vaultKey = rawVaultKey;

                // DPAPI wraps the key for the current Windows user, and the master password plays
                // no part in that wrapping. This is why both unlock paths can recover the key once
                // their own check passes.
                byte[] dpapiProtected = DpapiHelper.Protect(rawVaultKey);
                string dpapiBase64 = Convert.ToBase64String(dpapiProtected);

                var newProfile = new UserProfile
                {
                    MasterPasswordHash = hashBase64,
                    MasterPasswordSalt = saltBase64,
                    DpapiEncryptedVaultKey = dpapiBase64,
                    IsBiometricsEnabled = ChkEnableBioSetup.IsChecked == true
                };

                _db.SaveProfile(newProfile);

                // Re-read so that _profile carries the AUTOINCREMENT Id, which UpdateProfile's
                // WHERE clause needs when biometrics are toggled later.
                _profile = _db.GetProfile();

                SetupGrid.Visibility = Visibility.Collapsed;
                VaultGrid.Visibility = Visibility.Visible;

                // Configure settings toggle state
                ChkEnableBioSettings.IsChecked = _profile.IsBiometricsEnabled;

                LoadAndDisplayVault();
            }
            catch (Exception ex)
            {
                // If the failure happens after SaveProfile has run, the profile row stays written,
                // so the next start shows login instead of setup.
                LblSetupError.Text = $"Error al inicializar la bóveda: {ex.Message}";
            }
        }

        private void BtnUnlock_Click(object sender, RoutedEventArgs e)
        {
            UnlockWithPassword();
        }

        private void TxtLoginPassword_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter in the password box submits, the same as the unlock button.
            if (e.Key == Key.Enter)
            {
                UnlockWithPassword();
            }
        }

        private void UnlockWithPassword()
        {
            // Without a profile there is no hash to check against.
            if (_profile == null) return;
            string pass = TxtLoginPassword.Password;

            if (string.IsNullOrWhiteSpace(pass))
            {
                LblLoginError.Text = "Introduce tu contraseña maestra.";
                return;
            }

            try
            {
                byte[] salt = Convert.FromBase64String(_profile.MasterPasswordSalt);
                // Re-derives with the stored salt. DeriveKey is deterministic, so equal Base64
                // strings mean the same password was entered.
                string computedHash = Convert.ToBase64String(CryptoHelper.DeriveKey(pass, salt));

                if (computedHash == _profile.MasterPasswordHash)
                {
                    byte[] encryptedKeyBytes = Convert.FromBase64String(_profile.DpapiEncryptedVaultKey);
                    // The key comes from DPAPI, not from the password. Unprotect throws under a
                    // different Windows user, and that error appears in the login label.
                    _vaultKey = DpapiHelper.Unprotect(encryptedKeyBytes);

                    TxtLoginPassword.Clear();
                    LblLoginError.Text = string.Empty;

                    LoginGrid.Visibility = Visibility.Collapsed;
                    VaultGrid.Visibility = Visibility.Visible;
                    // Assigning IsChecked raises Checked or Unchecked. ToggleBiometrics returns at
                    // once, though, because the value already equals the profile flag.
                    ChkEnableBioSettings.IsChecked = _profile.IsBiometricsEnabled;
                    LoadAndDisplayVault();
                }
                else
                {
                    LblLoginError.Text = "Contraseña maestra incorrecta.";
                }
            }
            catch (Exception ex)
            {
                LblLoginError.Text = $"Error al desbloquear: {ex.Message}";
            }
        }

        // =========================================================
        // BIOMETRIC AUTHENTICATION
        // =========================================================

        private async void AutoStartBiometricLogin()
        {
            // The prompt is queued on the dispatcher, and both the grid and the flag are checked
            // again when it runs. If a login has completed or biometrics were switched off in the
            // meantime, the prompt is skipped.
            await Dispatcher.InvokeAsync(async () =>
            {
                if (LoginGrid.Visibility == Visibility.Visible)
                {
                    if (_profile?.IsBiometricsEnabled == true)
                    {
                        await PerformBiometricUnlock();
                    }
                }
            });
        }

        private async void BtnBioUnlock_Click(object sender, RoutedEventArgs e)
        {
            await PerformBiometricUnlock();
        }

        private async Task PerformBiometricUnlock()
        {
            // Guards both the button and the auto-start path; a disabled flag stops the attempt
            // before any UI changes.
            if (_profile == null || !_profile.IsBiometricsEnabled) return;

            // The scanner animation runs for the whole attempt, and every exit path below stops
            // it.
            var storyboard = (Storyboard)Resources["RotateScanner"];
            storyboard.Begin();
            LblBioStatus.Text = "Escaneando rostro...";
            LblBioStatus.Foreground = (SolidColorBrush)Application.Current.Resources["CyanAccent"];

            try
            {
                // Availability is checked first, so a machine without Windows Hello gets a clear
                // message instead of a failed verification.
                var availability = await UserConsentVerifier.CheckAvailabilityAsync();
                if (availability != UserConsentVerifierAvailability.Available)
                {
                    storyboard.Stop();
                    LblBioStatus.Text = "Windows Hello no disponible";
                    LblBioStatus.Foreground = Brushes.Red;
                    MessageBox.Show("Windows Hello no está configurado o disponible en este dispositivo.", "Biometría no disponible", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The interop variant takes this window's HWND, so the Windows Hello dialog is
                // owned by this WPF window.
                var verificationResult = await UserConsentVerifierInterop.RequestVerificationForWindowAsync(
                    new WindowInteropHelper(this).Handle,
                    "Desbloquea tu bóveda segura de Secure Vault.");

                if (verificationResult == UserConsentVerificationResult.Verified)
                {
                    // Windows Hello only gates access; the key is then unwrapped from DPAPI
                    // exactly as in the password path.
                    byte[] encryptedKeyBytes = Convert.FromBase64String(_profile.DpapiEncryptedVaultKey);
                    _vaultKey = DpapiHelper.Unprotect(encryptedKeyBytes);

                    storyboard.Stop();
                    LblBioStatus.Text = "Rostro verificado";
                    LblBioStatus.Foreground = Brushes.LimeGreen;

                    // The half-second pause keeps the success status on screen before the grid
                    // switches.
                    await Task.Delay(500);

                    LoginGrid.Visibility = Visibility.Collapsed;
                    VaultGrid.Visibility = Visibility.Visible;
                    ChkEnableBioSettings.IsChecked = _profile.IsBiometricsEnabled;
                    LoadAndDisplayVault();
                }
                else
                {
                    // Any result other than Verified, including a cancelled dialog, counts as
                    // rejected and leaves the login grid up.
                    storyboard.Stop();
                    LblBioStatus.Text = "Acceso rechazado";
                    LblBioStatus.Foreground = Brushes.Tomato;
                }
            }
            catch (Exception ex)
            {
                storyboard.Stop();
                LblBioStatus.Text = "Error en escaneo";
                LblBioStatus.Foreground = Brushes.Tomato;
                MessageBox.Show($"Error en autenticación biométrica: {ex.Message}", "Error de Autenticación", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // =========================================================
        // DATA GRID OPERATIONS
        // =========================================================

        private void LoadAndDisplayVault()
        {
            // Does nothing while locked. Otherwise it reloads the full list from the database
            // instead of patching _allEntries, then lets FilterEntries rebuild the view.
            if (_vaultKey == null) return;
            
            try
            {
                _allEntries = _db.GetEntries();
                FilterEntries();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al cargar la bóveda: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void FilterEntries()
        {
            // The query is trimmed and lower-cased once, and each field is lower-cased per
            // comparison, which gives a case-insensitive substring match.
            string query = TxtSearch.Text.Trim().ToLower();

            _filteredEntries = _allEntries.Where(e =>
            {
                // Favorites are recognised only by a "[FAV]" prefix in Notes, not by a column. The
                // panel names Audit, Backup and Support fall to the default arm and match
                // everything.
                bool categoryMatch = _currentCategory switch
                {
                    "All" => true,
                    "Favorites" => e.Notes.StartsWith("[FAV]"),
                    "Login" => e.Category == "Login",
                    "Tarjeta" => e.Category == "Tarjeta",
                    "Nota" => e.Category == "Nota",
                    _ => true
                };

                if (!categoryMatch) return false;

                // An empty query keeps every entry that passed the category test.
                if (string.IsNullOrEmpty(query)) return true;

                // Only title, username and URL are searched, not notes or category. For example,
                // the query "git" matches the title "GitHub".
                return e.Title.ToLower().Contains(query) ||
                       e.Username.ToLower().Contains(query) ||
                       e.WebsiteUrl.ToLower().Contains(query);
            }).ToList();

            LstEntries.ItemsSource = _filteredEntries;

            // An empty result clears the form and hides the action buttons; a non-empty result
            // leaves the form as it was.
            if (!_filteredEntries.Any())
            {
                ClearDetailsForm();
                GridActionButtons.Visibility = Visibility.Collapsed;
            }
        }

        private void LstEntries_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a VaultEntry selection updates the form; a cleared selection leaves
            // _selectedEntry and the form unchanged.
            if (LstEntries.SelectedItem is VaultEntry entry)
            {
                _selectedEntry = entry;
                DisplayEntryDetails(entry);
            }
        }

        private void DisplayEntryDetails(VaultEntry entry)
        {
            // Decryption needs the key, so nothing is shown while locked.
            if (_vaultKey == null) return;

            try
            {
                TxtFormTitle.Text = entry.Title;
                TxtFormUrl.Text = entry.WebsiteUrl;
                TxtFormUsername.Text = entry.Username;

                string cleanNotes = entry.Notes;
                bool isFav = false;
                // The 5-character "[FAV]" marker is hidden from the notes box. BtnSave_Click
                // restores it from the stored notes, so the user never edits the marker directly.
                if (cleanNotes.StartsWith("[FAV]"))
                {
                    isFav = true;
                    cleanNotes = cleanNotes.Substring(5);
                }
                TxtFormNotes.Text = cleanNotes;
                BtnFavoriteToggle.Foreground = isFav ? (SolidColorBrush)Application.Current.Resources["CyanAccent"] : (SolidColorBrush)Application.Current.Resources["TextSecondary"];

                // A category other than these three, such as the model's "General" default, leaves
                // all three radios unchecked.
                RbCatLogin.IsChecked = entry.Category == "Login";
                RbCatTarjeta.IsChecked = entry.Category == "Tarjeta";
                RbCatNota.IsChecked = entry.Category == "Nota";

                // Decrypts with the entry's own IV. A failure jumps to the message below, with the
                // earlier fields already filled in.
                _activePlaintextPassword = CryptoHelper.Decrypt(entry.EncryptedPassword, _vaultKey, entry.Iv);
                // Every newly shown entry starts masked, even if the previous one was revealed.
                _isPasswordVisible = false;
                UpdatePasswordDisplay();

                SetFormEditable(false);
                _isEditMode = false;

                PanelReadActions.Visibility = Visibility.Visible;
                PanelWriteActions.Visibility = Visibility.Collapsed;
                GridActionButtons.Visibility = Visibility.Visible;
                BorderGenerator.Visibility = Visibility.Collapsed;

                UpdateStrengthMeter(_activePlaintextPassword);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al descifrar el registro: {ex.Message}", "Error de Cifrado", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearDetailsForm()
        {
            TxtFormTitle.Clear();
            TxtFormUrl.Clear();
            TxtFormUsername.Clear();
            TxtFormPassword.Clear();
            TxtFormNotes.Clear();
            _activePlaintextPassword = string.Empty;
            BorderStrengthMeter.Visibility = Visibility.Collapsed;
            BtnFavoriteToggle.Foreground = (SolidColorBrush)Application.Current.Resources[ "TextSecondary"];
            // A blank form defaults to the Login category.
            if (RbCatLogin != null) RbCatLogin.IsChecked = true;
        }

        private void SetFormEditable(bool editable)
        {
            TxtFormTitle.IsReadOnly = !editable;
            TxtFormUrl.IsReadOnly = !editable;
            TxtFormUsername.IsReadOnly = !editable;
            TxtFormPassword.IsReadOnly = !editable;
            TxtFormNotes.IsReadOnly = !editable;

            if (PanelFormCategory != null)
            {
                // The category radios are locked by disabling hit testing and focus instead of
                // IsEnabled, so they are not greyed out while read-only.
                PanelFormCategory.IsHitTestVisible = editable;
                PanelFormCategory.Focusable = editable;
            }
        }

        private void BtnAddNew_Click(object sender, RoutedEventArgs e)
        {
            // A new entry has no selection. _isPasswordVisible is set first, so text typed into
            // the password box flows into _activePlaintextPassword through
            // TxtFormPassword_TextChanged.
            _selectedEntry = null;
            _isNewEntry = true;
            _isEditMode = true;
            _isPasswordVisible = true;

            ClearDetailsForm();
            SetFormEditable(true);

            PanelReadActions.Visibility = Visibility.Collapsed;
            PanelWriteActions.Visibility = Visibility.Visible;
            GridActionButtons.Visibility = Visibility.Visible;
            BorderGenerator.Visibility = Visibility.Visible;
            BorderStrengthMeter.Visibility = Visibility.Visible;
            TxtFormTitle.Focus();
            // Resets the meter to its empty state, since ClearDetailsForm hid it and its
            // visibility was just restored.
            UpdateStrengthMeter(string.Empty);
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedEntry == null) return;

            _isNewEntry = false;
            _isEditMode = true;
            SetFormEditable(true);

            PanelReadActions.Visibility = Visibility.Collapsed;
            PanelWriteActions.Visibility = Visibility.Visible;
            BorderGenerator.Visibility = Visibility.Visible;
            BorderStrengthMeter.Visibility = Visibility.Visible;

            // Switching to plaintext replaces the bullets with the real password. This is needed
            // because BtnSave_Click reads the box text whenever the password is visible.
            _isPasswordVisible = true;
            UpdatePasswordDisplay();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _isEditMode = false;
            BorderGenerator.Visibility = Visibility.Collapsed;

            // A new entry, or the case with nothing selected, has nothing to fall back to.
            // Otherwise the stored entry is shown and decrypted again, discarding every unsaved
            // edit.
            if (_isNewEntry || _selectedEntry == null)
            {
                ClearDetailsForm();
                GridActionButtons.Visibility = Visibility.Collapsed;
            }
            else
            {
                DisplayEntryDetails(_selectedEntry);
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_vaultKey == null) return;

            string title = TxtFormTitle.Text.Trim();
            string username = TxtFormUsername.Text.Trim();
            // When the password is masked, the box holds bullets, so the plaintext field is used
            // instead. Unlike the other fields, the password is not trimmed.
            string password = _isPasswordVisible ? TxtFormPassword.Text : _activePlaintextPassword;
            string url = TxtFormUrl.Text.Trim();
            string notes = TxtFormNotes.Text.Trim();
            // Any state other than Login or Tarjeta being checked becomes Nota, including the case
            // where no radio is checked.
            string category = RbCatLogin.IsChecked == true ? "Login" : (RbCatTarjeta.IsChecked == true ? "Tarjeta" : "Nota");

            // Only title and password are required; an empty username, URL or notes field is
            // stored as an empty string.
            if (string.IsNullOrEmpty(title))
            {
                MessageBox.Show("El título es obligatorio.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrEmpty(password))
            {
                MessageBox.Show("La contraseña es obligatoria.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Every save re-encrypts with a fresh IV, even when the password did not change.
                string encryptedBase64 = CryptoHelper.Encrypt(password, _vaultKey, out string ivBase64);

                bool wasFav = false;
                // The favorite marker is taken from the entry's stored notes, not from the form. A
                // new entry always starts unmarked, because _selectedEntry is null in that case.
                if (_selectedEntry != null && _selectedEntry.Notes.StartsWith("[FAV]")) wasFav = true;
                if (wasFav) notes = "[FAV]" + notes;

                if (_isNewEntry)
                {
                    var newEntry = new VaultEntry
                    {
                        Title = title,
                        Username = username,
                        EncryptedPassword = encryptedBase64,
                        Iv = ivBase64,
                        WebsiteUrl = url,
                        Category = category,
                        Notes = notes,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow
                    };
                    // CreatedAt and UpdatedAt are both set to the current UTC time. SQLite assigns
                    // the row's Id, and it is not read back.
                    _db.AddEntry(newEntry);
                }
                else if (_selectedEntry != null)
                {
                    // This object is the one held in _allEntries, so it is edited in place before
                    // UpdateEntry writes it. UpdateEntry stamps its own UpdatedAt regardless.
                    _selectedEntry.Title = title;
                    _selectedEntry.Username = username;
                    _selectedEntry.EncryptedPassword = encryptedBase64;
                    _selectedEntry.Iv = ivBase64;
                    _selectedEntry.WebsiteUrl = url;
                    _selectedEntry.Category = category;
                    _selectedEntry.Notes = notes;
                    _selectedEntry.UpdatedAt = DateTime.UtcNow;
                    _db.UpdateEntry(_selectedEntry);
                }

                // The reload replaces every object, so _selectedEntry points at an old copy until
                // the reselect below raises SelectionChanged.
                _allEntries = _db.GetEntries();
                FilterEntries();

                // The new row's Id is unknown here, so the reselect matches on title and takes the
                // first filtered entry with that title. Selecting it runs DisplayEntryDetails,
                // which returns the form to read mode.
                var match = _filteredEntries.FirstOrDefault(x => x.Title == title);
                if (match != null)
                {
                    LstEntries.SelectedItem = match;
                }

                _isEditMode = false;
                BorderGenerator.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al guardar el registro: {ex.Message}", "Error de Persistencia", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedEntry == null) return;

            var result = MessageBox.Show($"¿Estás seguro de que deseas eliminar permanentemente las credenciales para '{_selectedEntry.Title}'?",
                "Confirmar Eliminación", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            // Only an explicit Yes deletes. The row is removed by Id, and the list is reloaded
            // before the form is cleared.
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    _db.DeleteEntry(_selectedEntry.Id);
                    // Set to null before the reload so that no later handler acts on the deleted
                    // entry.
                    _selectedEntry = null;
                    LoadAndDisplayVault();
                    ClearDetailsForm();
                    GridActionButtons.Visibility = Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error al eliminar: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnFavoriteToggle_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while editing. Otherwise the marker is toggled on the stored object and
            // UpdateEntry writes every column back, which also bumps UpdatedAt.
            if (_selectedEntry == null || _isEditMode) return;

            try
            {
                string currentNotes = _selectedEntry.Notes;
                if (currentNotes.StartsWith("[FAV]"))
                {
                    // Removing the 5-character prefix restores the notes exactly as they were
                    // before marking.
                    _selectedEntry.Notes = currentNotes.Substring(5);
                }
                else
                {
                    _selectedEntry.Notes = "[FAV]" + currentNotes;
                }

                _db.UpdateEntry(_selectedEntry);

                _allEntries = _db.GetEntries();
                FilterEntries();

                // Looks the entry up by Id in the freshly loaded list, because the old object is
                // no longer in it. Selecting the match redraws the star colour.
                var match = _allEntries.FirstOrDefault(x => x.Id == _selectedEntry.Id);
                if (match != null)
                {
                    LstEntries.SelectedItem = match;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al actualizar favoritos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SldGenLength_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while the XAML is still loading, before LblGenLengthVal
            // exists, hence the null check. The cast truncates, so 15.7 shows as 15.
            if (LblGenLengthVal != null)
            {
                LblGenLengthVal.Text = ((int)SldGenLength.Value).ToString();
            }
        }

        private void BtnGenerateInPlace_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same truncated slider value the label shows. If every checkbox is off, the
            // generator falls back to lowercase letters and digits.
            int len = (int)SldGenLength.Value;
            bool upper = ChkGenUpper.IsChecked == true;
            bool lower = ChkGenLower.IsChecked == true;
            bool digits = ChkGenDigits.IsChecked == true;
            bool special = ChkGenSpecial.IsChecked == true;

            string generated = CryptoHelper.GenerateSecurePassword(len, upper, lower, digits, special);
            // _isPasswordVisible is set before the text, so the TextChanged handler in edit mode
            // copies the same plaintext rather than a masked value.
            _activePlaintextPassword = generated;
            _isPasswordVisible = true;
            TxtFormPassword.Text = generated;

            UpdateStrengthMeter(generated);
        }

        private void TxtFormPassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only typed plaintext updates the stored password. In read mode UpdatePasswordDisplay
            // writes bullets into the box, and copying those would replace the real password.
            if (_isEditMode && _isPasswordVisible)
            {
                _activePlaintextPassword = TxtFormPassword.Text;
                UpdateStrengthMeter(_activePlaintextPassword);
            }
        }

        private void UpdatePasswordDisplay()
        {
            if (_isPasswordVisible)
            {
                TxtFormPassword.Text = _activePlaintextPassword;
            }
            else
            {
                // The mask has one bullet per character, so the password's length stays visible.
                TxtFormPassword.Text = new string('●', _activePlaintextPassword.Length);
            }
        }

        private void BtnTogglePassVisibility_Click(object sender, RoutedEventArgs e)
        {
            // Edit mode needs the real text in the box for saving, so masking is blocked there.
            if (_isEditMode) return;
            _isPasswordVisible = !_isPasswordVisible;
            UpdatePasswordDisplay();
        }

        private void BtnCopyUser_Click(object sender, RoutedEventArgs e)
        {
            string username = TxtFormUsername.Text;
            if (!string.IsNullOrEmpty(username))
            {
                // Usernames are copied without starting the clear timer; only a password copy
                // schedules clearing.
                Clipboard.SetText(username);
                ShowSecureClipboardFeedback("Usuario copiado");
            }
        }

        private void BtnCopyPass_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_activePlaintextPassword))
            {
                Clipboard.SetText(_activePlaintextPassword);
                ShowSecureClipboardFeedback("Contraseña copiada (Se borrará en 30s)");

                // Resetting the count and restarting the timer means the 30 seconds always run
                // from the most recent copy.
                _clipboardCountdown = 30;
                _clipboardTimer.Stop();
                _clipboardTimer.Start();
            }
        }

        private void ClipboardTimer_Tick(object sender, EventArgs e)
        {
            _clipboardCountdown--;
            if (_clipboardCountdown <= 0)
            {
                _clipboardTimer.Stop();
                // Clears whatever the clipboard holds at that moment, even if something else was
                // copied after the password.
                Clipboard.Clear();
                ShowSecureClipboardFeedback("Portapapeles limpiado por seguridad");
            }
        }

        private void ShowSecureClipboardFeedback(string message)
        {
            string originalText = "Detalles del Registro";
            LblDetailHeader.Text = $"✓ {message}";
            LblDetailHeader.Foreground = (SolidColorBrush)Application.Current.Resources["CyanAccent"];

            // Each call gets its own 2.5-second one-shot timer. The header then returns to the
            // fixed text in white, not to whatever it showed before.
            var returnTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            returnTimer.Tick += (s, ev) =>
            {
                returnTimer.Stop();
                LblDetailHeader.Text = originalText;
                LblDetailHeader.Foreground = Brushes.White;
            };
            returnTimer.Start();
        }

        private void UpdateStrengthMeter(string password)
        {
            // Empty input shows the neutral state without calling the entropy helpers.
            if (string.IsNullOrEmpty(password))
            {
                PbPasswordStrength.Value = 0;
                LblPasswordStrength.Text = "Ninguna";
                LblPasswordStrength.Foreground = Brushes.Gray;
                LblPasswordEntropy.Text = "Introduce una clave para medir su fuerza.";
                return;
            }

            double entropy = CryptoHelper.CalculateEntropy(password);
            string crackTime = CryptoHelper.EstimateCrackTime(entropy);

            // The bands are: below 35 bits Muy Débil, below 55 Media, below 75 Fuerte, and the top
            // band otherwise. "Abc123!!", at about 51.9 bits, lands in Media.
            if (entropy < 35)
            {
                PbPasswordStrength.Value = 25;
                PbPasswordStrength.Foreground = Brushes.Red;
                LblPasswordStrength.Text = "Muy Débil";
                LblPasswordStrength.Foreground = Brushes.Red;
            }
            else if (entropy < 55)
            {
                PbPasswordStrength.Value = 50;
                PbPasswordStrength.Foreground = Brushes.Orange;
                LblPasswordStrength.Text = "Media";
                LblPasswordStrength.Foreground = Brushes.Orange;
            }
            else if (entropy < 75)
            {
                PbPasswordStrength.Value = 75;
                PbPasswordStrength.Foreground = Brushes.LimeGreen;
                LblPasswordStrength.Text = "Fuerte";
                LblPasswordStrength.Foreground = Brushes.LimeGreen;
            }
            else
            {
                PbPasswordStrength.Value = 100;
                PbPasswordStrength.Foreground = (SolidColorBrush)Application.Current.Resources["CyanAccent"];
                LblPasswordStrength.Text = "Militar (Excelente)";
                LblPasswordStrength.Foreground = (SolidColorBrush)Application.Current.Resources["CyanAccent"];
            }

            LblPasswordEntropy.Text = $"Entropía: {entropy:F1} bits | Crackeo estimado: {crackTime}";
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterEntries();
        }

        private void MenuCat_Click(object sender, RoutedEventArgs e)
        {
            // The sender is cast to Button. After every menu button's Tag is cleared, only the
            // clicked button is marked "Active".
            var btn = (Button)sender;
            BtnCatAll.Tag = null;
            BtnCatFavorites.Tag = null;
            BtnCatLogins.Tag = null;
            BtnCatCards.Tag = null;
            BtnCatNotes.Tag = null;
            BtnCatAudit.Tag = null;
            BtnCatBackup.Tag = null;
            BtnCatSupport.Tag = null;
            
            btn.Tag = "Active";

            if (btn == BtnCatAll) _currentCategory = "All";
            else if (btn == BtnCatFavorites) _currentCategory = "Favorites";
            else if (btn == BtnCatLogins) _currentCategory = "Login";
            else if (btn == BtnCatCards) _currentCategory = "Tarjeta";
            else if (btn == BtnCatNotes) _currentCategory = "Nota";
            else if (btn == BtnCatAudit) _currentCategory = "Audit";
            else if (btn == BtnCatBackup) _currentCategory = "Backup";
            else if (btn == BtnCatSupport) _currentCategory = "Support";

            // Audit, Support and Backup replace the details area with their own panel and leave
            // the entry list untouched. Audit recomputes its figures on every click.
            if (_currentCategory == "Audit")
            {
                DetailScrollViewer.Visibility = Visibility.Collapsed;
                AuditScrollViewer.Visibility = Visibility.Visible;
                SupportScrollViewer.Visibility = Visibility.Collapsed;
                BackupScrollViewer.Visibility = Visibility.Collapsed;
                PerformSecurityAudit();
            }
            else if (_currentCategory == "Support")
            {
                DetailScrollViewer.Visibility = Visibility.Collapsed;
                AuditScrollViewer.Visibility = Visibility.Collapsed;
                SupportScrollViewer.Visibility = Visibility.Visible;
                BackupScrollViewer.Visibility = Visibility.Collapsed;
            }
            else if (_currentCategory == "Backup")
            {
                DetailScrollViewer.Visibility = Visibility.Collapsed;
                AuditScrollViewer.Visibility = Visibility.Collapsed;
                SupportScrollViewer.Visibility = Visibility.Collapsed;
                BackupScrollViewer.Visibility = Visibility.Visible;

                try
                {
                    // GetFullPath resolves the same relative name the database uses, against the
                    // current directory.
                    LblDbLocation.Text = System.IO.Path.GetFullPath("vault.db");
                }
                catch
                {
                    LblDbLocation.Text = "vault.db";
                }
            }
            else
            {
                DetailScrollViewer.Visibility = Visibility.Visible;
                AuditScrollViewer.Visibility = Visibility.Collapsed;
                SupportScrollViewer.Visibility = Visibility.Collapsed;
                BackupScrollViewer.Visibility = Visibility.Collapsed;
                // Returning to an entry category refilters the list with the new category.
                FilterEntries();
            }
        }

        private void SupportLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The URL comes from the clicked button's Tag. UseShellExecute lets the shell open
                // it with the default handler, and a missing Tag throws into the catch below.
                string url = ((Button)sender).Tag.ToString() ?? string.Empty;
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"No se pudo abrir el enlace: {ex.Message}", "Soporte", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCreateBackup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Copia de Seguridad de Secure Vault (*.svb)|*.svb|Base de Datos SQLite (*.db)|*.db",
                    FileName = $"backup_vault_{DateTime.Now:yyyyMMdd_HHmmss}.svb",
                    Title = "Exportar Copia de Seguridad"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    string sourcePath = "vault.db";
                    string destPath = saveDialog.FileName;

                    if (!File.Exists(sourcePath))
                    {
                        MessageBox.Show("La base de datos actual 'vault.db' no existe.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // A plain byte copy: entries stay AES ciphertext, and the vault key stays
                    // wrapped by DPAPI for this Windows user. The copy therefore unlocks only
                    // where that user can unprotect the key.
                    File.Copy(sourcePath, destPath, overwrite: true);
                    
                    LblBackupStatus.Text = $"Copia creada exitosamente: {DateTime.Now:HH:mm:ss}";
                    LblBackupStatus.Foreground = (SolidColorBrush)Application.Current.Resources["CyanAccent"];
                    
                    MessageBox.Show("La copia de seguridad se ha guardado correctamente.", "Copia Completada", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                LblBackupStatus.Text = "Fallo en la última copia de seguridad";
                LblBackupStatus.Foreground = Brushes.Tomato;
                MessageBox.Show($"Error al crear la copia de seguridad: {ex.Message}", "Error de Copia de Seguridad", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnRestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var openDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Copia de Seguridad de Secure Vault (*.svb;*.db)|*.svb;*.db",
                    Title = "Seleccionar Copia de Seguridad para Restaurar"
                };

                if (openDialog.ShowDialog() == true)
                {
                    string sourcePath = openDialog.FileName;

                    // Step 1: Validate the source file is a valid SQLite DB with expected tables
                    bool isValidDb = false;
                    // Validation runs on a temporary copy with a unique name, so SQLite never
                    // opens the chosen file itself.
                    string tempVerifyPath = Path.Combine(Path.GetTempPath(), $"temp_verify_{Guid.NewGuid()}.db");
                    try
                    {
                        File.Copy(sourcePath, tempVerifyPath, overwrite: true);
                        using (var testConnection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={tempVerifyPath};Pooling=False"))
                        {
                            testConnection.Open();
                            // Only the two table names are checked, not their columns.
                            // sqlite_master lists each table once, so a count of exactly 2 means
                            // both tables exist.
                            string checkTablesQuery = @"
                                SELECT name FROM sqlite_master 
                                WHERE type='table' AND name IN ('UserProfile', 'VaultEntries');";
                            int validTables = 0;
                            using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand(checkTablesQuery, testConnection))
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read()) validTables++;
                            }
                            if (validTables == 2) isValidDb = true;
                            testConnection.Close();
                            Microsoft.Data.Sqlite.SqliteConnection.ClearPool(testConnection);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A file that is not SQLite fails at the open or the query, lands here and
                        // stops the restore.
                        MessageBox.Show($"La validación del archivo falló: {ex.Message}", "Archivo Inválido", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    finally
                    {
                        try
                        {
                            // Pools are cleared before the delete so that no connection keeps the
                            // temp file open. Any failure here is ignored, which leaves at most a
                            // stray temp file.
                            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                            if (File.Exists(tempVerifyPath)) File.Delete(tempVerifyPath);
                        }
                        catch { }
                    }

                    if (!isValidDb)
                    {
                        MessageBox.Show("El archivo seleccionado no es una copia de seguridad válida de Secure Vault.\nDebe ser una base de datos SQLite con la estructura de perfil y contraseñas correcta.", "Restauración Cancelada", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Step 2: Warning
                    var result = MessageBox.Show(
                        "¡ADVERTENCIA CRÍTICA!\n\n" +
                        "Si procedes, se reemplazarán de manera PERMANENTE todas las contraseñas y configuraciones actuales por las del archivo de copia de seguridad.\n\n" +
                        "¿Estás seguro de que deseas continuar con la restauración?",
                        "Confirmar Restauración de Datos",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result == MessageBoxResult.Yes)
                    {
                        string destPath = "vault.db";

                        // Everything tied to the current vault is dropped before the file is
                        // replaced.
                        _vaultKey = null;
                        _profile = null;
                        _allEntries.Clear();
                        _filteredEntries.Clear();
                        LstEntries.ItemsSource = null;
                        ClearDetailsForm();

                        // Forcing collection and finalization, then clearing the pools, releases
                        // any connection objects still holding vault.db, so File.Copy can
                        // overwrite it.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

                        File.Copy(sourcePath, destPath, overwrite: true);

                        MessageBox.Show("La base de datos se ha restaurado con éxito.\n\nPor razones de seguridad, la bóveda se bloqueará ahora. Inicia sesión usando la Contraseña Maestra de la copia restaurada.", "Restauración Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);

                        // A new helper reruns schema setup on the restored file, adding the
                        // biometrics column if the backup lacks it. The profile is then read from
                        // the backup.
                        _db = new DatabaseHelper("vault.db");
                        _profile = _db.GetProfile();
                        VaultGrid.Visibility = Visibility.Collapsed;
                        LoginGrid.Visibility = Visibility.Visible;
                        // If the backup has no profile row, the login grid still shows, but both
                        // unlock paths return early.
                        if (_profile != null)
                        {
                            BtnBioUnlock.IsEnabled = _profile.IsBiometricsEnabled;
                            if (_profile.IsBiometricsEnabled)
                            {
                                LblBioStatus.Text = "Listo para escanear";
                                LblBioStatus.Foreground = (SolidColorBrush)Application.Current.Resources["CyanAccent"];
                                AutoStartBiometricLogin();
                            }
                            else
                            {
                                LblBioStatus.Text = "Deshabilitado en ajustes";
                                LblBioStatus.Foreground = (SolidColorBrush)Application.Current.Resources["TextSecondary"];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ocurrió un error crítico durante la restauración: {ex.Message}", "Error Crítico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PerformSecurityAudit()
        {
            // Needs the key to decrypt; while locked, the panel keeps whatever it showed before.
            if (_vaultKey == null) return;

            int weakCount = 0;
            int strongCount = 0;
            int reusedCount = 0;
            // total counts every entry, including any whose decryption fails and is skipped by the
            // empty catch below.
            int total = _allEntries.Count;

            var passwordUsages = new Dictionary<string, int>();

            foreach (var entry in _allEntries)
            {
                try
                {
                    string p = CryptoHelper.Decrypt(entry.EncryptedPassword, _vaultKey, entry.Iv);
                    double entropy = CryptoHelper.CalculateEntropy(p);

                    // Weak here means under 50 bits, a different cutoff from the meter's 35.
                    // Entries from 50 up to 75 bits count as neither weak nor strong.
                    if (entropy < 50) weakCount++;
                    else if (entropy >= 75) strongCount++;

                    // Reuse is tracked by exact plaintext, so the dictionary holds decrypted
                    // passwords until the method returns.
                    if (passwordUsages.ContainsKey(p))
                    {
                        passwordUsages[p]++;
                    }
                    else
                    {
                        passwordUsages[p] = 1;
                    }
                }
                catch { }
            }

            // Sums every use of a repeated password. Two entries sharing one password and three
            // sharing another give 2 + 3 = 5.
            reusedCount = passwordUsages.Values.Where(count => count > 1).Sum();

            int score = 100;
            if (total > 0)
            {
                // Example: 10 entries with 4 weak and 2 reused give 100 − (int)20 − (int)6 = 74.
                // The result is clamped to 10..100, and an empty vault scores 100.
                score = 100 - (int)((weakCount / (double)total) * 50) - (int)((reusedCount / (double)total) * 30);
                score = Math.Max(10, Math.Min(100, score));
            }

            LblAuditScorePercent.Text = $"{score}%";
            LblAuditScoreValue.Text = $"{score}/100";
            LblAuditWeakCount.Text = weakCount.ToString();
            LblAuditReusedCount.Text = reusedCount.ToString();
            LblAuditStrongCount.Text = strongCount.ToString();

            // The ring uses a dash pattern with a total length of 10. A score of 74 draws 7.4
            // units and leaves a 2.6-unit gap.
            double dashValue = (score / 100.0) * 10.0;
            EllAuditRadial.StrokeDashArray = new DoubleCollection { dashValue, 10.0 - dashValue };

            if (score >= 80)
            {
                LblAuditSummaryText.Text = "Excelente. Tus contraseñas están muy bien protegidas.";
                LblAuditScorePercent.Foreground = (SolidColorBrush)Application.Current.Resources["CyanAccent"];
                TxtAuditRecommendations.Text = "✔ ¡Felicidades! Tu nivel de seguridad es altísimo. Sigue así.\n✔ Todas tus contraseñas importantes tienen alta entropía.";
            }
            else if (score >= 50)
            {
                LblAuditSummaryText.Text = "Aceptable. Tienes algunas áreas de mejora importantes.";
                LblAuditScorePercent.Foreground = Brushes.Orange;
                TxtAuditRecommendations.Text = $"1. Tienes {weakCount} claves consideradas débiles. Reemplázalas.\n2. Hay {reusedCount} claves reutilizadas. Cámbialas para que sean únicas.";
            }
            else
            {
                LblAuditSummaryText.Text = "¡Crítico! Tu bóveda corre peligro de ser vulnerada.";
                LblAuditScorePercent.Foreground = Brushes.Red;
                TxtAuditRecommendations.Text = $"⚠ ¡ACCIÓN REQUERIDA! Reemplaza de inmediato las {weakCount} contraseñas débiles.\n⚠ No uses contraseñas repetidas en {reusedCount} cuentas.";
            }
        }

        private void ChkEnableBioSettings_Checked(object sender, RoutedEventArgs e)
        {
            ToggleBiometrics(true);
        }

        private void ChkEnableBioSettings_Unchecked(object sender, RoutedEventArgs e)
        {
            ToggleBiometrics(false);
        }

        private async void ToggleBiometrics(bool enable)
        {
            // Returning when the flag already matches breaks the loop caused by programmatic
            // IsChecked changes, which raise Checked or Unchecked again.
            if (_profile == null || _profile.IsBiometricsEnabled == enable) return;

            try
            {
                if (enable)
                {
                    // Availability is checked only when enabling, since disabling does not need
                    // Windows Hello.
                    var availability = await UserConsentVerifier.CheckAvailabilityAsync();
                    if (availability != UserConsentVerifierAvailability.Available)
                    {
                        MessageBox.Show("Windows Hello no está configurado o disponible en este equipo.", "No compatible", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Reverting the box raises Unchecked, which calls this method with false.
                        // That call returns at once because the profile flag is still false.
                        ChkEnableBioSettings.IsChecked = false;
                        return;
                    }
                }

                // Only the flag changes; the stored vault key stays the same, and a false flag
                // makes PerformBiometricUnlock return immediately.
                _profile.IsBiometricsEnabled = enable;
                _db.UpdateProfile(_profile);

                BtnBioUnlock.IsEnabled = enable;
                if (enable)
                {
                    LblBioStatus.Text = "Listo para escanear";
                    LblBioStatus.Foreground = (SolidColorBrush)Application.Current.Resources["CyanAccent"];
                }
                else
                {
                    LblBioStatus.Text = "Deshabilitado en ajustes";
                    LblBioStatus.Foreground = (SolidColorBrush)Application.Current.Resources["TextSecondary"];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al actualizar biometría: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ChkEnableBioSettings.IsChecked = !enable;
            }
        }

        private void BtnLockVault_Click(object sender, RoutedEventArgs e)
        {
            // Dropping the key locks the vault: display, save and audit all return early while it
            // is null.
            _vaultKey = null;
            _profile = _db.GetProfile(); // Refresh profile from DB to ensure it is up to date
            _selectedEntry = null;
            // Clears the plaintext password from the form and from _activePlaintextPassword.
            ClearDetailsForm();

            VaultGrid.Visibility = Visibility.Collapsed;
            LoginGrid.Visibility = Visibility.Visible;

            if (_profile != null)
            {
                if (!_profile.IsBiometricsEnabled)
                {
                    BtnBioUnlock.IsEnabled = false;
                    LblBioStatus.Text = "Deshabilitado en ajustes";
                    LblBioStatus.Foreground = (SolidColorBrush)Application.Current.Resources["TextSecondary"];
                }
                else
                {
                    BtnBioUnlock.IsEnabled = true;
                    LblBioStatus.Text = "Listo para escanear";
                    LblBioStatus.Foreground = (SolidColorBrush)Application.Current.Resources["CyanAccent"];
                    // Locking with biometrics on offers the Windows Hello prompt again right away.
                    AutoStartBiometricLogin();
                }
            }
        }
    }
}
