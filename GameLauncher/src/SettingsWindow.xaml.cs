/*
 * Lets the user view and edit game client settings stored as values under one HKCU registry key.
 * The constructor sets the background image, fills the controls with defaults, then overwrites
 * them with any stored values. Save writes the controls back and closes with DialogResult true;
 * Cancel closes with false. Loading and saving share the key path, the value names and
 * valoresResolucion, which maps between resolution combo indexes and stored numbers.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace GameLauncher
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// This is an identity mapping: combo index n stores the number n, so only stored values 0
        /// to 8 select an item.
        /// </summary>
        private readonly int[] valoresResolucion = { 0, 1, 2, 3, 4, 5, 6, 7, 8 };

        public SettingsWindow()
        {
            InitializeComponent();
            CargarImagenesLocales();
            CargarConfiguracionActual();
        }

        private void CargarConfiguracionActual()
        {
            try
            {
                // Valores por defecto solo como referencia, NO se guardan hasta que el usuario pulse GUARDAR
                TxtAccountID.Text = "";
                ChkWindowMode.IsChecked = true;
                ChkSound.IsChecked = true;
                ChkMusic.IsChecked = true;
                ComboResolucion.SelectedIndex = 2;
                ComboIdioma.SelectedIndex = 0;

                // OpenSubKey opens the key read-only and returns null when it is missing, which
                // leaves the defaults above in place.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Webzen\\Mu\\Config"))
                {
                    if (key != null)
                    {
                        TxtAccountID.Text = key.GetValue("ID", "").ToString();
                        // A stored value that Convert.ToInt32 cannot parse throws into the empty
                        // catch, so the controls after it keep their defaults.
                        ChkWindowMode.IsChecked = Convert.ToInt32(key.GetValue("WindowMode", 1)) == 1;
                        ChkSound.IsChecked = Convert.ToInt32(key.GetValue("SoundOnOff", 1)) == 1;
                        ChkMusic.IsChecked = Convert.ToInt32(key.GetValue("MusicOnOff", 1)) == 1;

                        int resGuardada = Convert.ToInt32(key.GetValue("Resolution", 2));
                        int indice = Array.IndexOf(valoresResolucion, resGuardada);
                        // A stored 5 selects index 5; a stored 12 gives IndexOf -1 and falls back
                        // to index 2.
                        ComboResolucion.SelectedIndex = indice >= 0 ? indice : 2;

                        string langGuardado = key.GetValue("LangSelection", "Por")?.ToString();
                        // A missing value reads as "Por" and selects index 1; "Eng" selects 2, and
                        // anything else, including "Spn", selects 0.
                        ComboIdioma.SelectedIndex = langGuardado == "Por" ? 1 : (langGuardado == "Eng" ? 2 : 0);
                    }
                }
            }
            catch { }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Webzen\\Mu\\Config"))
                {
                    if (key != null)
                    {
                        // Borramos se garantiza la lectura correcta
                        try { key.DeleteValue("Resolution", false); } catch { }
                        // The false argument skips values that are missing. Resolution is written
                        // again below only for a valid selection, so with no selection it stays
                        // deleted; ResolutionA is not rewritten here.
                        try { key.DeleteValue("ResolutionA", false); } catch { }

                        // Guardamos SOLO los valores elegidos por el usuario
                        key.SetValue("ID", TxtAccountID.Text, RegistryValueKind.String);
                        key.SetValue("SaveID", TxtAccountID.Text, RegistryValueKind.String);

                        // IsChecked is a bool?, so an unset (null) state is saved as 0.
                        int windowMode = ChkWindowMode.IsChecked == true ? 1 : 0;
                        key.SetValue("WindowMode", windowMode, RegistryValueKind.DWord);

                        key.SetValue("SoundOnOff", ChkSound.IsChecked == true ? 1 : 0, RegistryValueKind.DWord);
                        key.SetValue("MusicOnOff", ChkMusic.IsChecked == true ? 1 : 0, RegistryValueKind.DWord);

                        int selIdx = ComboResolucion.SelectedIndex;
                        if (selIdx >= 0 && selIdx < valoresResolucion.Length)
                        {
                            int resolucionGuardar = valoresResolucion[selIdx];
                            key.SetValue("Resolution", resolucionGuardar, RegistryValueKind.DWord);
                        }

                        // Index 1 stores "Por" and 2 stores "Eng"; 0 or no selection (-1) stores
                        // "Spn", which the loader maps back to index 0.
                        string langGuardado = ComboIdioma.SelectedIndex == 1 ? "Por" : (ComboIdioma.SelectedIndex == 2 ? "Eng" : "Spn");
                        key.SetValue("LangSelection", langGuardado, RegistryValueKind.String);
                    }
                }

                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                // Values written before the failure stay in the registry, and the window stays
                // open because Close is not reached.
                MessageBox.Show("Error al guardar la configuración: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void CargarImagenesLocales()
        {
            try
            {
                // A missing file yields null and leaves the image empty; other load errors are
                // swallowed.
                ImgFondoSettings.Source = ObtenerImagenLocal("fondo_settings.png");
            }
            catch { }
        }

        private BitmapImage ObtenerImagenLocal(string nombreArchivo)
        {
            // The path is relative to the application's base directory, not the current working
            // directory.
            string ruta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Launcher", "PNG", nombreArchivo);
            if (!File.Exists(ruta)) return null;

            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(ruta, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            return bitmap;
        }
    }
}
